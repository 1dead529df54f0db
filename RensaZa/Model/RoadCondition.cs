namespace RensaZa.Model;

/// <summary>
/// Values are the ids stored in Strassenzustand_ID.
/// </summary>
public enum RoadCondition
{
    Dry = 1,
    Wet = 2,
    Snowy = 3
}
