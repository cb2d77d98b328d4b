/// <summary>
/// RoomData keeps private room fields, and GameLogic is a singleton created on first access to
/// Instance. Every GameLogic method shown is private and either has an empty body or returns null
/// or zero, so calling one changes no state.
/// </summary>
public class RoomData
{
	private string roomId;

	private int MaxPlayers;

	private string password;

	private int turns;
}
public class GameLogic
{
	private static volatile GameLogic _Instance;

	public static GameLogic Instance
	{
		get
		{
			if (_Instance == null)
			{
				_Instance = new GameLogic();
			}
			return _Instance;
		}
	}

	/// <summary>
	/// Private, so Instance is the only way to get an object.
	/// </summary>
	private GameLogic()
	{
	}

	private RoomData[] GetRoomList(string area)
	{
		return null;
	}

	private void CreateRoom(string roomName, string area, int MaxPlayers, int turns, string password = "")
	{
	}

	private void OnCreateRoomFailed()
	{
	}

	private void OnCreateRoomSuccess(string roomId)
	{
	}

	private void JoinRoom(string roomId, string area, string password = "")
	{
	}

	private void OnJoinRoomFailed(int code, string msg)
	{
	}

	private void OnJoinRoomSuccess()
	{
	}

	private byte GetPlayerIdListOfRoom(string roomId, string area)
	{
		return 0;
	}

	private string GetRoomDataOfRoom(string roomId, string area)
	{
		return null;
	}

	private void WriteRoomData(string roomId, string area, string jsonData)
	{
	}

	private long GetSynchronizedTime(string roomId, string area)
	{
		return 0L;
	}

	private string GetPlayerData(byte playerId)
	{
		return null;
	}

	private void WritePlayerData(byte playerId, string data)
	{
	}

	private void PlayerReady(bool state)
	{
	}
}
