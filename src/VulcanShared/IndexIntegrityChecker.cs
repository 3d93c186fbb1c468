namespace VulcanShared;

/// <summary>Checks the search indexes in the background; maintenance mode stops and resumes it.</summary>
public class IndexIntegrityChecker
{
    public bool IsStopped { get; private set; }

    public void Stop() => IsStopped = true;

    public void Resume() => IsStopped = false;
}
