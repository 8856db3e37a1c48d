namespace Scriptorium;

using JetBrains.Annotations;
using System;
using System.Net.Http;
using Windows.Storage;

/// <summary>
/// Represents an OPDS source, which is a URL of a server that supports the OPDS protocol.
/// A user registry keeps track of these. My browser's favorites bar equivalent for OPDS.
/// </summary>
sealed class OpdsSource
{
    /// <summary>
    /// A null title passed to the constructor is stored as "".
    /// </summary>
    private string title;       // short user visible name of the source
    private string href;        // URL of the OPDS source's main .xml stub
    private string logo;        // URL of (preferrably small) image used by registry for clarity
    private string description; // optional longer description from the registry
    private bool   notRecommended; // is the user recommended against visiting this catalog?
    private int    promotionVersion; // version of the OpdsSource

    internal OpdsSource(string title, string href, string logo, string description, bool NotRecommended = false, int promotionVersion = 0)
    {
        // Title and description are normalized to "" so callers can compare them without null
        // checks. Href and logo may still be null.
        this.title = title ?? "";
        this.href = href;
        this.logo = logo;
        this.description = description ?? "";
        this.notRecommended = NotRecommended;
        this.promotionVersion = promotionVersion;
    }

    internal OpdsSource Clone()
    {
        return new OpdsSource(title, href, logo, description, notRecommended, promotionVersion);
    }

    internal static OpdsSource Read(JsonParser json)
    {
        string title = null;
        string href = null;
        string logo = null;
        string description = null;
        int promotionVersion = 0;
        bool notRecommended = false;

        if (json.ReadObjectStart())
        {
            do
            {
                switch (json.ReadKeyName())
                {
                    case "title":
                        title = json.ReadString();
                        break;
                    case "href":
                        href = json.ReadString();
                        break;
                    case "logo":
                        logo = json.ReadString();
                        if (logo.StartsWith(@"ms-appx:"))
                        {
                            // Rename "ms-appx:" to "ms-appx-web:" in place
                            logo = @"ms-appx-web:" + logo.Substring(@"ms-appx:".Length);
                        }
                        break;
                    case "description":
                        description = json.ReadString();
                        break;
                    case "promotionVersion":
                        // ReadInt's result is cast to int, so an out-of-range number does not
                        // survive unchanged.
                        promotionVersion = json.ReadInt();
                        break;
                    case "notrecommended":
                        notRecommended = json.ReadBool();
                        break;
                    default:
                        json.ReadValue(); // skip unrecognized values
                        break;
                }
            }
            while (json.ReadComma());
        }
        // This runs even when ReadObjectStart returned false, so the object end is read whether or
        // not any keys were present.
        json.ReadObjectEnd();

        // href is the only required key. Missing title, logo or description fall back to defaults.
        if (href == null)
            throw new Exception(@"OpdsSource.Read failed: Incomplete OpdsSource definition");

        return new OpdsSource(title, href, logo, description, notRecommended, promotionVersion);
    }

    internal void Write(JsonWriter json)
    {
        json.WriteObjectStart();
        json.WriteStringValue("title", title);
        json.WriteStringValue("href", href);
        // The stored logo is written, which may be null. The Logo property's generic image
        // fallback is not persisted.
        json.WriteStringValue("logo", logo);
        json.WriteStringValue("description", description);
        json.WriteBoolValue("notrecommended", notRecommended);
        json.WriteIntValue("promotionVersion", promotionVersion);
        json.WriteObjectEnd();
    }

    [UsedImplicitly] internal string Title { get { return title; } }
    [UsedImplicitly] internal string Href { get { return href; } set { href = value; } }
    /// <summary>
    /// A null logo shows the generic OPDS image.
    /// </summary>
    [UsedImplicitly] internal string Logo { get { return logo ?? OpdsRegistry.GenericOpdsLogoImage; } }
    [UsedImplicitly] internal string Description { get { return description; } }
    [UsedImplicitly] internal bool NotRecommended { get { return notRecommended; } }
    [UsedImplicitly] internal int PromotionVersion { get { return promotionVersion; } set { promotionVersion = value; } }
}
