/// <summary>Who steers a car: the player's touch input or the AI.</summary>
public enum ControlType
{
    Touch,
    AI
}
