namespace RensaZa.Utils.DependencyService;

public interface IGpsDependencyService
{
    bool IsGpsTurnedOn();

    /// <summary>Opens the device's location settings.</summary>
    void OpenSettings();
}
