namespace BOSCommon.Dtos;

/// <summary>
/// One entry of the cloud's compact matching answer: I is the object's index, S its status object's index and
/// T the template's position in the object's category list.
/// </summary>
public class KnxCloudSuggestion
{
    public int? I { get; set; }
    public int? S { get; set; }
    public int? T { get; set; }
}
