namespace DordaNo
{
    public static class AppPaths
    {
        /// <summary>Google Flow's tool page, opened by new Flow accounts in app mode.</summary>
        public const string FlowLabsFlowToolUrl = "https://labs.google/fx/tools/flow";
    }
}
