/*
 * A friend scroll list that adds no behaviour to FriendScrollBase.
 */
using U2.UI;

public class FriendScrollTogether : FriendScrollBase
{
}
