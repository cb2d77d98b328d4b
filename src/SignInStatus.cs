/// <summary>Sign-in outcomes for the analytics rows; the values match InfocSignIn's actions.</summary>
public enum SignInStatus
{
    Failure = 5
}
