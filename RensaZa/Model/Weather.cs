namespace RensaZa.Model;

/// <summary>
/// Values are the ids stored in Witterung_ID.
/// </summary>
public enum Weather
{
    Sunny = 1,
    Cloudy = 2,
    Rainy = 3
}
