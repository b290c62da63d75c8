namespace Shared.Client
{
    public static class ClientConstants
    {
        public const string ProductName = "EvsaTix SDP";

        public const string HelpUrl = "https://help.example/userguide/v5.2/";

        public const string SiteConfigStaticId = "staticid";

        public const int LeftSpaLength = 4;

        // Placeholder char is beneficial for visual representations, this is very useful when the user has a long SPA key
        public const string SpaPlaceHolder = "...";
    }
}
