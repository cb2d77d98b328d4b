/*
 * Declares GameNetSDKBridge, which adds no members to ThreadNetSDKBridge.
 */
using System.Runtime.CompilerServices;
using ALRALOR;
using UnityEngine;

public class GameNetSDKBridge : ThreadNetSDKBridge
{
}
