using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
[DebuggerNonUserCode]
internal sealed class ReportMessages
{
    private static ResourceManager resourceManager;
    private static CultureInfo resourceCulture;

    internal static ResourceManager GetResourceManager()
    {
        if (resourceManager == null)
            resourceManager = new ResourceManager(StringLookup.Get(1335199784), typeof(ReportMessages).Assembly);
        return resourceManager;
    }

    internal static CultureInfo GetResourceCulture()
    {
        return resourceCulture;
    }

    internal static void SetResourceCulture(CultureInfo culture)
    {
        resourceCulture = culture;
    }

    internal static string GetLocalizedString01()
    {
        return GetResourceManager().GetString(StringLookup.Get(1335174520), resourceCulture);
    }

    internal static string GetLocalizedString02()
    {
        return GetResourceManager().GetString(StringLookup.Get(1335198800), resourceCulture);
    }

    internal static string GetLocalizedString03()
    {
        return GetResourceManager().GetString(StringLookup.Get(1335174327), resourceCulture);
    }

    internal static string GetLocalizedString04()
    {
        return GetResourceManager().GetString(StringLookup.Get(1335174277), resourceCulture);
    }

    internal static string GetLocalizedString05()
    {
        return GetResourceManager().GetString(StringLookup.Get(1335199765), resourceCulture);
    }

    internal static string GetLocalizedString06()
    {
        return GetResourceManager().GetString(StringLookup.Get(1335199748), resourceCulture);
    }

    internal static string GetLocalizedString07()
    {
        return GetResourceManager().GetString(StringLookup.Get(1335174469), resourceCulture);
    }

    internal static string GetLocalizedString08()
    {
        return GetResourceManager().GetString(StringLookup.Get(1335199871), resourceCulture);
    }

    internal static string GetLocalizedString09()
    {
        return GetResourceManager().GetString(StringLookup.Get(1335200670), resourceCulture);
    }

    internal static string GetLocalizedString10()
    {
        return GetResourceManager().GetString(StringLookup.Get(1335199833), resourceCulture);
    }

    internal static string GetLocalizedString11()
    {
        return GetResourceManager().GetString(StringLookup.Get(1335174484), resourceCulture);
    }

    internal static string GetLocalizedString12()
    {
        return GetResourceManager().GetString(StringLookup.Get(1335174305), resourceCulture);
    }

    internal static string GetLocalizedString13()
    {
        return GetResourceManager().GetString(StringLookup.Get(1335174504), resourceCulture);
    }

    internal static string GetLocalizedString14()
    {
        return GetResourceManager().GetString(StringLookup.Get(1335199818), resourceCulture);
    }

    internal static string GetLocalizedString15()
    {
        return GetResourceManager().GetString(StringLookup.Get(1335174289), resourceCulture);
    }
}
