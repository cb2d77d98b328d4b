// A game namespace that FriendScrollSearch imports; nothing in it is used.
namespace CyvaVik
{
}
