using UnityEngine;

/// <summary>
/// The friend-invitation panel of the custom race lobby; the lobby shows and hides its object.
/// </summary>
public class FriendInvitationController : MonoBehaviour
{
}
