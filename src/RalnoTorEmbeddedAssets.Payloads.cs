using System;

/// <summary>
/// The embedded payloads are not part of the source; an empty payload counts as absent.
/// </summary>
internal static partial class RalnoTorEmbeddedAssets
{
    private const string StudioUiHtmlBase64 = "";
    private const string GamesUiHtmlBase64 = "";
    private const string ExamplesBase64 = "";
    private const string CommandsBase64 = "";
    private const string GameTutorialBase64 = "";
    private const string GuideBase64 = "";
    private const string StudioReadmeBase64 = "";
    private const string GamesReadmeBase64 = "";
    private const string StudioLibrariesReadmeBase64 = "";
    private const string GamesLibrariesReadmeBase64 = "";
    private const string LogoPngBase64 = "";
    private const string LogoIcoBase64 = "";
}
