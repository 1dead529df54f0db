namespace RensaZa.Database;

/// <summary>
/// Kind of a relay request; the number is sent in the frame.
/// </summary>
public enum CommandTyp
{
    ExecuteQuery = 1,
    RensaZaGetServerGUID = 2
}
