namespace Norvinia.Configuration
{
    /// <summary>
    /// The settings of the program, reachable from everywhere once the start has configured them.
    /// </summary>
    public static class FlatSettings
    {
        public static FlexSettings access { get; private set; } = new FlexSettings();

        public static void Configure(FlexSettings settings)
        {
            access = settings ?? new FlexSettings();
        }
    }
}
