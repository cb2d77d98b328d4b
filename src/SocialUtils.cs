/// <summary>Shared numbers of the social screens.</summary>
public static class SocialUtils
{
    /// <summary>Seconds before the same friend can be invited to a room again.</summary>
    public static int InvitationButtonCoolDownTime = 30;
}
