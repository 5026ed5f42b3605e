using Xunit;

namespace ValreDex.Tests
{
    /// <summary>Tests that set the signed-in staff (GlobalData) or other process-wide state run one at a time.</summary>
    [CollectionDefinition("GlobalData", DisableParallelization = true)]
    public class GlobalDataCollection
    {
    }
}
