/// <summary>
/// The career menu. careerTrack is the career track picked last (null before any).
/// </summary>
public class CareerMenuController : BaseMenuController
{
    public static TrackDef careerTrack;
}
