namespace Welraro.ProjectorTool
{
    /// <summary>
    /// Unknown is the default, left when the active paths cannot be read.
    /// </summary>
    internal enum ProjectionTopology
    {
        Unknown,
        Single,
        Clone,
        Extend
    }
}
