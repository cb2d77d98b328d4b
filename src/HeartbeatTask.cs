/*
 * Sends a websocket heartbeat on a named connection. The message is the byte encoding of
 * GameConfig.WS_Heart, sent whenever sendTask is polled more than 2 seconds after the last send.
 * init must run first to set the connection name and the bytes.
 */
using System;
using ALRALOR;
using UnityEngine;

public class HeartbeatTask
{
	private byte[] _codeByte;

	private short codeId = GameConfig.WS_Heart;

	private string _taskLoopName;

	private float _lastTime;

	private float sendTime = 2f;

	public bool isStart;

	public void init(string taskLoopName)
	{
		_taskLoopName = taskLoopName;
		_lastTime = Time.realtimeSinceStartup;
		_codeByte = BitConverter.GetBytes(codeId);
	}

	public void sendTask()
	{
		// realtimeSinceStartup ignores Time.timeScale, so pausing the game does not delay
		// heartbeats.
		if (Time.realtimeSinceStartup - _lastTime > sendTime)
		{
			_lastTime = Time.realtimeSinceStartup;
			sendWebSocketMsg();
		}
	}

	private void sendWebSocketMsg()
	{
		NetHandler.Instance.postWsTask(_taskLoopName, _codeByte, _codeByte.Length, true);
	}
}
