/*
 * Reads the process command line: Awake records the "testclient" flag and logs every argument, and
 * Start creates the assigned bot only when that flag is set.
 */
using System;
using System.Linq;
using UnityEngine;

public class CommandLineHelper : MonoBehaviour
{
	public MultiplayerTestClient botClient;

	public static bool IsTestClient
	{
		get;
		private set;
	}

	private void Awake()
	{
		IsTestClient = HasCommandlineArgument("testclient");

		string[] commandLineArgs = System.Environment.GetCommandLineArgs();
		Debug.Log("Command line: " + ((commandLineArgs != null) ? string.Join(",", commandLineArgs) : "null"));
	}

	/// <summary>
	/// After every init object woke (the bot needs the Backend), the "testclient" argument starts the
	/// soak-test bot.
	/// </summary>
	private void Start()
	{
		if (IsTestClient && botClient != null)
		{
			Instantiate(botClient);
		}
	}

	public static bool HasCommandlineArgument(string arg)
	{
		string[] args = System.Environment.GetCommandLineArgs();
        return args != null && args.Contains(arg);
	}

	/// <summary>
	/// Matches by prefix, takes the first hit and returns the text after its last ':'; asking for
	/// "region" with "region:eu" gives "eu", and a hit without a colon returns the whole argument.
	/// </summary>
	public static bool HasCommandlineArgument(string arg, out string value)
	{
		string[] commandLineArgs = System.Environment.GetCommandLineArgs();
		for (int i = 0; i < commandLineArgs.Length; i++)
		{
			string argument = commandLineArgs[i];
			if (argument.StartsWith(arg))
			{
				value = argument.Split(new char[]
				{
					':'
				}).Last();
				return true;
			}
		}
		value = string.Empty;
		return false;
    }
}
