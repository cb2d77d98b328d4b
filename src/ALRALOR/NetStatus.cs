/*
 * Reads Unity's internet reachability to report whether any network can be reached, and whether
 * that link is a local area network or carrier data.
 */
using UnityEngine;
using ALRALOR;

namespace ALRALOR {
	public class NetStatus {
		public static bool IsNetAvailable { get { return Application.internetReachability != NetworkReachability.NotReachable; } }
		public static bool IsWifi { get { return Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork; } }
		public static bool IsMobileSignals { get { return Application.internetReachability == NetworkReachability.ReachableViaCarrierDataNetwork; } }
	}
}
