/*
 * Puts a fully written and flushed file in place of another in one move.
 */
namespace QuameTro.Core.Updates;

public static class DurableFile
{
    /// <summary>
    /// Moves source onto destination, replacing it when it exists and creating it when it does not,
    /// so every first write of a control file works too. Flushing the source is the caller's job.
    /// </summary>
    public static void Replace(string source, string destination) => File.Move(source, destination, true);
}
