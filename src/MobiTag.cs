/*
 * Lists numeric tag codes for MOBI book metadata, and MobiTagType names the kinds of value a tag
 * may hold. Neither enum has logic. Members are declared in groups rather than by value, so the
 * positive codes run out of order. The few negative members sit apart from every positive code.
 */
using System;

namespace Scriptorium
{
    enum MobiTag
    {
        DrmServerId = 1,
        DrmCommerceId = 2,
        DrmEbookbaseBookId = 3,

        Creator = 100,
        Publisher = 101,
        Imprint = 102,
        Description = 103,
        ISBN = 104,
        Subject = 105,
        Published = 106,
        Review = 107,
        Contributor = 108,
        Rights = 109,
        SubjectCode = 110,
        Type = 111,
        Source = 112,
        ASIN = 113,
        versionNumber = 114,

        Adult = 117,
        Price = 118,
        Currency = 119,

        FixedLayout = 122,
        BookType = 123,
        OrientationLock = 124,
        OriginalResolution = 126,

        ZeroGutter = 127,
        ZeroMargin = 128,
        CoverImage = 129,
        RegionMagnification = 132,

        DictShortName = 200,

        Watermark = 208,

        DocumentType = 501,
        LastUpdateTime = 502,
        UpdatedTitle = 503,
        ASIN_504 = 504,
        Language = 524,

        TextDirection = 525,
        UnknownLogicalValue = 528,
        OriginalSourceDescription = 529,
        KindlegenBuildRevNumber = 535,

        /// <summary>
        /// 115 and 116 fill the gap between versionNumber (114) and Adult (117) above; declaring
        /// them down here changes neither value.
        /// </summary>
        Sample = 115,
        StartOffset = 116,

        BoundarySection = 121,
        CountOfResources = 125,
        UnidentifiedCount = 131,

        CoverOffset = 201,
        ThumbOffset = 202,
        HasFakeCover = 203,
        CreatorSoftware = 204,
        CreatorMajorVersion = 205,
        CreatorMinorVersion = 206,
        CreatorBuildNumber = 207,

        ClippingLimit = 401,
        PublisherLimit = 402,

        TextToSpeechDisabled = 404,
        RentalIndicator = 406,

        TamperProofKeys = 209,

        FontSignature = 300,

        Unknown1 = 403,
        Unknown2 = 405,
        Unknown4 = 450,
        Unknown5 = 451,
        Unknown6 = 452,
        Unknown7 = 453,

        /// <summary>
        /// Negative codes can't clash with any positive member above, so these five names stay
        /// outside the numbered tag range.
        /// </summary>
        Codec = -1,
        Title = -2,
        UniqueID = -3,
        DictInLanguage = -4,
        DictOutLanguage = -5
    }

    enum MobiTagType
    {
        /// <summary>
        /// Unknown is 0, so an uninitialized MobiTagType reads as Unknown.
        /// </summary>
        Unknown,
        String,
        Number,
        Hex
    }

}
