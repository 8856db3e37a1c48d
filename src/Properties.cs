/*
 * Describes each field of a book card as a shared property object that reads and writes the card,
 * parses text input, formats values for display, writes them to JSON and derives grouping values
 * used to put cards into groups. AProperty holds the common metadata and value tests, while
 * AStringTypeProperty and ATimeProperty add type-specific parsing, formatting and grouping. The
 * sealed classes only bind that behaviour to one ABookCard member each and expose a single
 * instance through their static Definition field. Grouping values travel as GValue, which wraps
 * any object and casts it back on demand. NameForm supplies the suffixes that turn
 * InteractiveNameKey into the localization keys for each name form.
 */
using System;
using System.Collections.Generic;
namespace Scriptorium
{
  /// <summary>
  /// Base of every property descriptor. Instances carry no per-card state, so one Definition
  /// instance serves all cards, and each card access goes through the abstract members implemented
  /// by the subclasses.
  /// </summary>
  abstract class AProperty
  {
    /// <summary>
    /// Short key under which Write stores the value in JSON, for example "A" for authors or "d" for
    /// the time loaded.
    /// </summary>
    internal readonly string Code;
    /// <summary>
    /// Prefix for LocalizationService lookups; it is null for several properties, and string
    /// concatenation then leaves only the suffix as the lookup key.
    /// </summary>
    internal readonly string InteractiveNameKey;
    internal readonly GroupingKindEnum Grouping;
    /// <summary>
    /// Combine kinds the property supports; only the first entry is read here, and it decides
    /// Grouping in the constructor.
    /// </summary>
    internal readonly CombineKind[] Combines;
    internal readonly SortOrder[] Sorts;
    internal readonly CardinalityEnum Cardinality;
    internal readonly SValue DefaultValue;
    /// <summary>
    /// Other property definitions this one names as dependencies, such as Series, Title and
    /// Subtitle for the series number; null when there are none.
    /// </summary>
    internal readonly AProperty[] Dependencies;
    internal readonly bool IsReadonly;

    /// <summary>
    /// The card accessors map between an ABookCard member and an SValue, and ParsePropertyValue
    /// turns user or file text into an SValue, giving SValue.Empty for blank input in the parsers
    /// shown.
    /// </summary>
    internal abstract SValue GetStoredValue(ACard card);
    internal abstract void SetStoredValue(ACard card, SValue storedValue);
    internal abstract SValue ParsePropertyValue(string printedValue);
    protected abstract string FormatValue(SValue storedValue, CombineKind combine);
    internal abstract void Write(JsonWriter json, ACard card);

    /// <summary>
    /// Grouping values are derived from one stored value per combine kind, ordered by
    /// CompareGroupingValues, and written and read back as single JSON array items.
    /// </summary>
    internal abstract void WriteGroupingValue(JsonWriter json, GValue groupingValue, CombineKind combine);
    internal abstract GValue ReadGroupingValue(JsonParser json, CombineKind combine);
    internal abstract int CompareGroupingValues(GValue groupingValue1, GValue groupingValue2, CombineKind combine);
    internal abstract GValue GetGroupingValue(SValue storedValue, CombineKind combine);

    internal AProperty(string code, string interactiveNameKey, CombineKind[] combines, SortOrder[] sorts, CardinalityEnum cardinality, bool isReadonly, SValue defaultValue, AProperty[] dependencies)
    {
      // A property whose first combine kind is None, such as SeriesNumberProperty or
      // TimeLoadedProperty, navigates by its raw stored value; any other first kind, such as
      // Unique for genres or Level1 for titles, navigates by grouping value.
      this.Grouping = combines[0] == CombineKind.None ? GroupingKindEnum.NavigationByStoredValue : GroupingKindEnum.NavigationByGrouping;
      this.Code = code;
      this.InteractiveNameKey = interactiveNameKey;
      this.Combines = combines;
      this.Sorts = sorts;
      this.Cardinality = cardinality;
      this.IsReadonly = isReadonly;
      this.DefaultValue = defaultValue;
      this.Dependencies = dependencies;
    }

    /// <summary>
    /// For a singular property the old value is not consulted and the new one simply overwrites the
    /// card's field. Multiple-valued properties need an override, as in AStringTypeProperty, or
    /// this throws.
    /// </summary>
    internal virtual void ReplaceStoredValue(ACard card, SValue oldStoredValue, SValue newStoredValue)
    {
      if (this.Cardinality == CardinalityEnum.Singular)
        this.SetStoredValue(card, newStoredValue);
      else
        throw new NotSupportedException();
    }

  #region Interactive Name and Form
    /// <summary>
    /// Despite the name, this returns the localized text for the composed key, for example
    /// "pr_authors" plus "_by" when the form maps to the second suffix.
    /// </summary>
    internal string GetNameFormKey(NameFormEnum form)
    {
      return LocalizationService.GetString(InteractiveNameKey + NameForm.GetSuffix(form));
    }
  #endregion

  #region Value Access
    /// <summary>
    /// Three outcomes: an empty value gives the localized "_undef" text when asked, an empty string
    /// otherwise, and a non-empty value is passed to the subclass formatter.
    /// </summary>
    internal string FormatPropertyValue(SValue storedValue, CombineKind combine, bool showUndefinedValue)
    {
      if (showUndefinedValue && storedValue.IsEmpty)
        return LocalizationService.GetString(InteractiveNameKey + "_undef");
      else if (storedValue.IsEmpty)
        return "";
      else
        return FormatValue(storedValue, combine);
    }

    /// <summary>
    /// Builds the grouping value that places a card in a group, always with CombineKind.Unique
    /// whatever the property's own combine kinds.
    /// </summary>
    internal GValue GetGroupingValueFromCard(ACard card)
    {
      SValue storedValue = GetStoredValue(card);
      if (storedValue.IsEmpty)
        return GValue.Empty;
      else
      {
        if (this.Cardinality == CardinalityEnum.Multiple)
        {
          // In this case, we ask only for the first grouping value
          storedValue = storedValue.AsArray[0];
        }
        // A multiple-valued card is therefore grouped only under its first entry, so a book with
        // authors [X, Y] lands in the X group here.
        return GetGroupingValue(storedValue, CombineKind.Unique);
      }
    }
    
    /// <summary>
    /// A group with an empty grouping value never matches, even when the requested grouping value
    /// is empty too; otherwise the subclass comparison decides equality.
    /// </summary>
    internal bool ValueMatchesCardGroup(CardGroup cardGroup, GValue groupingValue, CombineKind combine)
    {
      var value = cardGroup.GroupingValue;
      if (value.IsEmpty)
        return false;
      else
      {
        return CompareGroupingValues(value, groupingValue, combine) == 0;
      }
    }

    internal bool IsValueEmpty(ACard card)
    {
      return GetStoredValue(card).IsEmpty;
    }

    /// <summary>
    /// Tests whether the card carries the given value: for multiple-valued properties any array
    /// entry may match, for singular ones the single stored value must match, and an empty card
    /// never matches.
    /// </summary>
    internal bool RecordHasValue(ACard card, SValue testedValue)
    {
      var storedValue = GetStoredValue(card);
      if (storedValue.IsEmpty)
        return false;
      else
      {
        if (this.Cardinality == CardinalityEnum.Multiple)
        {
          var array = storedValue.AsArray;
          foreach (var item in array)
            if (testedValue.IsEqualTo(item))
              return true;
          return false;
        }
        else
        {
          return testedValue.IsEqualTo(storedValue);
        }
      }
    }
    #endregion
  }

#region Standard Properties
  /// <summary>
  /// The card's key as a read-only singular string; it supports no combining, so navigation goes by
  /// stored value, and it has no localized name.
  /// </summary>
  sealed class KeyProperty : AStringProperty
  {
    internal static KeyProperty Definition = new KeyProperty();

    private KeyProperty()
      : base("key", null, new CombineKind[] { CombineKind.None }, new SortOrder[] { SortOrder.Ascending }, CardinalityEnum.Singular, true, null, null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(card.Key);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      // Read-only properties reject writes with InvalidOperationException rather than ignoring
      // them.
      throw new InvalidOperationException();
    }
  }

  /// <summary>
  /// The card's genre list, held as an array of values and grouped by unique value.
  /// </summary>
  sealed class GenresProperty : APathProperty
  {
    internal static GenresProperty Definition = new GenresProperty();

    private GenresProperty()
      : base("G", "pr_genres", new CombineKind[] { CombineKind.Unique }, new SortOrder[] { SortOrder.Ascending }, CardinalityEnum.Multiple, false, null, null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      // The cast means these accessors only work on ABookCard instances; any other ACard raises
      // InvalidCastException.
      return new SValue(((ABookCard)card).Genres);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      ((ABookCard)card).Genres = storedValue.AsArray;
    }
  }

  sealed class CategoriesProperty : APathProperty
  {
    internal static CategoriesProperty Definition = new CategoriesProperty();

    private CategoriesProperty()
      : base("C", "pr_categories", new CombineKind[] { CombineKind.Unique }, new SortOrder[] { SortOrder.Ascending }, CardinalityEnum.Multiple, false, null, null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).Categories);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      ((ABookCard)card).Categories = storedValue.AsArray;
    }
  }

  /// <summary>
  /// Keywords as a multiple-valued string property with no localized name.
  /// </summary>
  sealed class KeywordsProperty : AStringProperty
  {
    internal static KeywordsProperty Definition = new KeywordsProperty();

    private KeywordsProperty()
      : base("K", null, new CombineKind[] { CombineKind.Unique }, new SortOrder[] { SortOrder.Ascending }, CardinalityEnum.Multiple, false, null, null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).Keywords);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      ((ABookCard)card).Keywords = storedValue.AsArray;
    }
  }

  /// <summary>
  /// Exposes a boolean card flag as the integer 1 or 0 so it can sort and group like an
  /// enumeration; Descending sort puts 1 before 0.
  /// </summary>
  sealed class IsAvailableOffLineProperty : AEnumProperty
  {
    internal static IsAvailableOffLineProperty Definition = new IsAvailableOffLineProperty();

    private IsAvailableOffLineProperty()
      : base("a", "pr_availableOffLine", new CombineKind[] { CombineKind.Unique }, new SortOrder[] { SortOrder.Descending }, CardinalityEnum.Singular, true, null, null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).IsAvailableOffLine ? 1 : 0);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Only the value 0 is written, so a card available off line produces no JSON entry under code
    /// "a".
    /// </summary>
    internal override void Write(JsonWriter json, ACard card)
    {
      var value = GetStoredValue(card);
      if (value.AsInt != 1)
        json.WriteIntValue(this.Code, value.AsInt);
    }
  }

  sealed class WasUploadedToCloudProperty : AEnumProperty
  {
    internal static WasUploadedToCloudProperty Definition = new WasUploadedToCloudProperty();

    private WasUploadedToCloudProperty()
      : base("c", null, new CombineKind[] { CombineKind.Unique }, new SortOrder[] { SortOrder.Descending, SortOrder.Ascending }, CardinalityEnum.Singular, true, null, null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).WasUploadedToCloud ? 1 : 0);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      throw new InvalidOperationException();
    }
  }

  /// <summary>
  /// Another read-only flag mapped to 1 or 0, written through the inherited Write.
  /// </summary>
  sealed class UnauthorizedBookProperty : AEnumProperty
  {
    internal static UnauthorizedBookProperty Definition = new UnauthorizedBookProperty();

    private UnauthorizedBookProperty()
      : base("UnauthorizedBook", null, new CombineKind[] { CombineKind.Unique }, new SortOrder[] { SortOrder.Descending, SortOrder.Ascending }, CardinalityEnum.Singular, true, null, null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).UnauthorizedBook ? 1 : 0);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      throw new InvalidOperationException();
    }
  }

  /// <summary>
  /// Authors support unique grouping and first-letter grouping, in that order, and are stored as an
  /// array of names.
  /// </summary>
  sealed class AuthorsProperty : ANameProperty
  {
    internal static AuthorsProperty Definition = new AuthorsProperty();

    private AuthorsProperty()
      : base("A", "pr_authors", new CombineKind[] { CombineKind.Unique, CombineKind.Level1 }, new SortOrder[] { SortOrder.Ascending }, CardinalityEnum.Multiple, false, null, null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).Authors);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      ((ABookCard)card).Authors = storedValue.AsArray;
    }
  }

  /// <summary>
  /// Singular series name listing AuthorsProperty as its dependency, which requires
  /// AuthorsProperty.Definition to exist when this constructor runs.
  /// </summary>
  sealed class SeriesProperty : AStringProperty
  {
    internal static SeriesProperty Definition = new SeriesProperty();

    private SeriesProperty()
      : base("S", "pr_series", new CombineKind[] { CombineKind.Unique }, new SortOrder[] { SortOrder.Ascending, SortOrder.Descending }, CardinalityEnum.Singular, false, null, new AProperty[] { AuthorsProperty.Definition })
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).Series);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      ((ABookCard)card).Series = storedValue.AsString;
    }
  }

  /// <summary>
  /// Series number as an integer that navigates by stored value, with series, title and subtitle as
  /// dependencies.
  /// </summary>
  sealed class SeriesNumberProperty : AIntegerProperty
  {
    internal static SeriesNumberProperty Definition = new SeriesNumberProperty();

    private SeriesNumberProperty()
      : base("N", "pr_seriesNumber", new CombineKind[] { CombineKind.None }, new SortOrder[] { SortOrder.Ascending, SortOrder.Descending }, CardinalityEnum.Singular, false, null, new AProperty[] { SeriesProperty.Definition, TitleProperty.Definition, SubtitleProperty.Definition })
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).SeriesNumber);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      ((ABookCard)card).SeriesNumber = (storedValue.IsEmpty) == true ? 0 : storedValue.AsInt;
    }
  }

  sealed class TitleProperty : AStringProperty
  {
    internal static TitleProperty Definition = new TitleProperty();

    /// <summary>
    /// Titles group only by initial (Level1), so navigation by title goes by first letter rather
    /// than whole title.
    /// </summary>
    private TitleProperty()
      : base("T", "pr_title", new CombineKind[] { CombineKind.Level1 }, new SortOrder[] { SortOrder.Ascending }, CardinalityEnum.Singular, false, null, null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).Title);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      ((ABookCard)card).Title = storedValue.AsString;
    }
  }

  sealed class SubtitleProperty : AStringProperty
  {
    internal static SubtitleProperty Definition = new SubtitleProperty();

    private SubtitleProperty()
      : base("t", null, new CombineKind[] { CombineKind.Level1 }, new SortOrder[] { SortOrder.Ascending }, CardinalityEnum.Singular, false, null, null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).Subtitle);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      ((ABookCard)card).Subtitle = storedValue.AsString;
    }
  }

  sealed class DescriptionProperty : AStringProperty
  {
    internal static DescriptionProperty Definition = new DescriptionProperty();

    private DescriptionProperty()
      : base("D", null, new CombineKind[] { CombineKind.Level1 }, new SortOrder[] { SortOrder.Ascending }, CardinalityEnum.Singular, false, null, null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).Description);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      ((ABookCard)card).Description = storedValue.AsString;
    }
  }

  sealed class DatePublishedProperty : ADateProperty
  {
    internal static DatePublishedProperty Definition = new DatePublishedProperty();

    /// <summary>
    /// The default value is the fixed date parsed from "1000/01/01", while clearing the field
    /// stores DateTime ticks 0 instead.
    /// </summary>
    private DatePublishedProperty()
      : base("P", "pr_datePublished", new CombineKind[] { CombineKind.None }, new SortOrder[] { SortOrder.Ascending, SortOrder.Descending }, false, DateTime.Parse("1000/01/01"), null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).DatePublished);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      ((ABookCard)card).DatePublished = (storedValue.IsEmpty) == true ? new DateTime(0) : storedValue.AsDate;
    }
  }

  sealed class SourceUrlProperty : AStringProperty
  {
    internal static SourceUrlProperty Definition = new SourceUrlProperty();

    private SourceUrlProperty()
      : base("U", null, new CombineKind[] { CombineKind.None }, new SortOrder[] { SortOrder.Ascending }, CardinalityEnum.Singular, false, null, null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).SourceUrl);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      ((ABookCard)card).SourceUrl = storedValue.AsString;
    }
  }

  sealed class TimeLoadedProperty : ATimeProperty
  {
    internal static TimeLoadedProperty Definition = new TimeLoadedProperty();

    private TimeLoadedProperty()
      : base("d", "pr_timeLoaded", new CombineKind[] { CombineKind.None }, new SortOrder[] { SortOrder.Descending, SortOrder.Ascending }, true, null, null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).TimeLoaded);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      throw new InvalidOperationException();
    }
  }

  sealed class TimeModifiedProperty : ATimeProperty
  {
    internal static TimeModifiedProperty Definition = new TimeModifiedProperty();

    private TimeModifiedProperty()
      : base("dm", null, new CombineKind[] { CombineKind.None }, new SortOrder[] { SortOrder.Descending, SortOrder.Ascending }, true, null, null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).TimeModified);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      throw new InvalidOperationException();
    }
  }

  sealed class LastTimeOpenedProperty : ATimeProperty
  {
    internal static LastTimeOpenedProperty Definition = new LastTimeOpenedProperty();

    /// <summary>
    /// Unlike the other time properties, the default value here is ATimeProperty.StartTime.
    /// </summary>
    private LastTimeOpenedProperty()
      : base("O", null, new CombineKind[] { CombineKind.None }, new SortOrder[] { SortOrder.Descending, SortOrder.Ascending }, true, ATimeProperty.StartTime, null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).LastTimeOpened);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      throw new InvalidOperationException();
    }
  }

  sealed class CurrentBookrefProperty : AStringProperty
  {
    internal static CurrentBookrefProperty Definition = new CurrentBookrefProperty();

    private CurrentBookrefProperty()
      : base("H", null, new CombineKind[] { CombineKind.None }, new SortOrder[] { SortOrder.Ascending }, CardinalityEnum.Singular, false, null, null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).CurrentBookref);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      ((ABookCard)card).CurrentBookref = storedValue.AsString;
    }
  }

  /// <summary>
  /// Reading progress as an integer; it is flagged read-only but, unlike the other read-only
  /// properties, its setter writes to the card.
  /// </summary>
  sealed class ProgressProperty : AIntegerProperty
  {
    internal static ProgressProperty Definition = new ProgressProperty();

    private ProgressProperty()
      : base("p", null, new CombineKind[] { CombineKind.None }, new SortOrder[] { SortOrder.Descending, SortOrder.Ascending }, CardinalityEnum.Singular, true, null, null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).Progress);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      ((ABookCard)card).Progress = storedValue.AsInt;
    }
  }

  sealed class CoverPageImageProperty : AStringProperty
  {
    internal static CoverPageImageProperty Definition = new CoverPageImageProperty();

    private CoverPageImageProperty()
      : base("I", null, new CombineKind[] { CombineKind.None }, new SortOrder[] { SortOrder.Ascending }, CardinalityEnum.Singular, true, null, null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).CoverPageImage);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      throw new InvalidOperationException();
    }
  }

  /// <summary>
  /// Package format is parsed from free text into one of the names in knownPackageFormats; the card
  /// itself holds no format, so reads return empty and writes are ignored.
  /// </summary>
  sealed class PackageFormatProperty : AStringProperty
  {
    internal static PackageFormatProperty Definition = new PackageFormatProperty();

    /// <summary>
    /// Search order of this list matters: ParsePropertyValue returns the first entry found anywhere
    /// inside the input.
    /// </summary>
    static string[] knownPackageFormats = new string[]
    {
      "EPUB",
      "FB2",
      "MOBI",
      "MOBI.8",
      "PDF",
      "TEXT"
    };

    private PackageFormatProperty()
      : base("f", null, new CombineKind[] { CombineKind.Unique }, new SortOrder[] { SortOrder.Ascending }, CardinalityEnum.Singular, true, null, null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return SValue.Empty;
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
    }

    /// <summary>
    /// Input is trimmed and upper-cased before matching, so " epub3 " becomes "EPUB3", contains
    /// "EPUB" and parses to "EPUB"; text containing none of the names parses to empty.
    /// </summary>
    internal override SValue ParsePropertyValue(string printedValue)
    {
      if (printedValue == null)
        return SValue.Empty;
      printedValue = printedValue.Trim().ToUpper();
      if (printedValue.Length == 0)
        return SValue.Empty;
      for (var i = 0; i < knownPackageFormats.Length; i++)
      {
        var knownPackageFormat = knownPackageFormats[i];
        if (printedValue.IndexOf(knownPackageFormat) >= 0)
          return new SValue(knownPackageFormat);
      }
      return SValue.Empty;
    }

    /// <summary>
    /// Stored values are already one of the canonical names, so formatting returns them unchanged.
    /// </summary>
    protected override string FormatValue(SValue storedValue, CombineKind combine)
    {
      return storedValue.AsString;
    }
  }

  sealed class LanguageProperty : AStringProperty
  {
    internal static LanguageProperty Definition = new LanguageProperty();

    private LanguageProperty()
      : base("L", null, new CombineKind[] { CombineKind.Unique }, new SortOrder[] { SortOrder.Ascending }, CardinalityEnum.Singular, true, null, null)
    {
    }

    /// <summary>
    /// Read-only language string taken from the card; setting it still writes the card member.
    /// </summary>
    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).Language);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      ((ABookCard)card).Language = storedValue.AsString;
    }
  }

  sealed class SourceLanguageProperty : AStringProperty
  {
    internal static SourceLanguageProperty Definition = new SourceLanguageProperty();

    private SourceLanguageProperty()
      : base("l", null, new CombineKind[] { CombineKind.Unique }, new SortOrder[] { SortOrder.Ascending }, CardinalityEnum.Singular, true, null, null)
    {
    }

    /// <summary>
    /// Always empty for every card, and writes are discarded.
    /// </summary>
    internal override SValue GetStoredValue(ACard card)
    {
      return SValue.Empty;
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
    }
  }

  sealed class SizeProperty : AIntegerProperty
  {
    internal static SizeProperty Definition = new SizeProperty();

    private SizeProperty()
      : base("s", null, new CombineKind[] { CombineKind.None }, new SortOrder[] { SortOrder.Descending, SortOrder.Ascending }, CardinalityEnum.Singular, true, null, null)
    {
    }

    /// <summary>
    /// Every card reports size 0, so sorting by this property leaves all cards equal.
    /// </summary>
    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(0);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
    }
  }

  sealed class FixedPaginationModeProperty : AStringProperty
  {
    internal static FixedPaginationModeProperty Definition = new FixedPaginationModeProperty();

    private FixedPaginationModeProperty()
      : base("FP", null, new CombineKind[] { CombineKind.Unique }, new SortOrder[] { SortOrder.Ascending }, CardinalityEnum.Singular, false, null, null)
    {
    }

    internal override SValue GetStoredValue(ACard card)
    {
      return new SValue(((ABookCard)card).FixedPaginationMode);
    }

    internal override void SetStoredValue(ACard card, SValue storedValue)
    {
      ((ABookCard)card).FixedPaginationMode = storedValue.AsString;
    }
  }
#endregion

#region Property Types
  /// <summary>
  /// Thin layer that keeps the string constructor signature; all behaviour comes from
  /// AStringTypeProperty.
  /// </summary>
  abstract class AStringProperty : AStringTypeProperty
  {
    protected AStringProperty(string code, string interactiveNameKey, CombineKind[] combines, SortOrder[] sorts, CardinalityEnum cardinality, bool isReadonly, string defaultValue, AProperty[] dependencies)
      : base(code, interactiveNameKey, combines, sorts, cardinality, isReadonly, defaultValue, dependencies)
    {
    }
  }

  /// <summary>
  /// String behaviour shared by string, path and name properties: text parsing, initial-letter
  /// grouping, replacement inside value arrays, JSON output and a sorted per-property list of known
  /// values.
  /// </summary>
  abstract class AStringTypeProperty : AProperty
  {
    /// <summary>
    /// Sorted list of distinct strings seen for this property, filled through RegisterKnownValue
    /// and kept in order by AddSorted.
    /// </summary>
    readonly List<string> knownValues;
    protected AStringTypeProperty(string code, string interactiveNameKey, CombineKind[] combines, SortOrder[] sorts, CardinalityEnum cardinality, bool isReadonly, string defaultValue, AProperty[] dependencies)
      : base(code, interactiveNameKey, combines, sorts, cardinality, isReadonly, new SValue(defaultValue), dependencies)
    {
      this.knownValues = new List<string>();
    }

    /// <summary>
    /// Searches from the end and compares each entry's AsString with ==, an ordinal comparison,
    /// returning -1 when absent.
    /// </summary>
    private static int LastIndexOf(SValue[] stringValues, string value)
    {
      for (var i = stringValues.Length - 1; i >= 0; --i)
      {
        if (stringValues[i].AsString == value)
          return i;
      }

      return -1;
    }

    /// <summary>
    /// For multiple-valued properties the array is rebuilt with the old value removed and the new
    /// value appended at the end. Example: [a, b, c], old b, new d gives length 3 minus 1 plus 1,
    /// then copies a and c and appends d, giving [a, c, d].
    /// </summary>
    internal override void ReplaceStoredValue(ACard card, SValue oldStoredValue, SValue newStoredValue)
    {
      string oldValue = oldStoredValue.AsString;
      string newValue = newStoredValue.AsString;
      
      if (this.Cardinality == CardinalityEnum.Singular)
        this.SetStoredValue(card, newStoredValue);
      else
      {
        var storedValue = GetStoredValue(card).AsArray;
        // The target length starts from the current count; a card with no values is treated as an
        // empty array.
        var resultingLength = (storedValue == null) ? 0 : storedValue.Length;
        // The old value only shrinks the result when it is actually present; a null old value
        // means pure insertion.
        if (oldValue != null && storedValue != null && LastIndexOf(storedValue, oldValue) >= 0)
          --resultingLength;
        // The new value only grows the result when absent. Example: [a, b, c], old b, new c gives
        // 3 minus 1, no growth, then a is copied and c appended, giving [a, c].
        if (newValue != null)
        {
          if (storedValue != null)
          {
            if (LastIndexOf(storedValue, newValue) < 0)
              ++resultingLength;
          }
          else
            ++resultingLength;
        }
        SValue[] replacedValue;
        // When nothing is left, a null array is stored instead of a zero-length one.
        if (resultingLength == 0)
          replacedValue = null;
        else
        {
          replacedValue = new SValue[resultingLength];
          var target = 0;
          if (storedValue != null)
          {
            for (int i = 0; i < storedValue.Length; ++i)
            {
              // Just copy the item to the target unless it is the old item or coincides with the new item
              if (storedValue[i].AsString != oldValue && storedValue[i].AsString != newValue)
                replacedValue[target++] = storedValue[i];
            }
          }
          if (newValue != null)
          {
            // It is surely not in the array at this point
            replacedValue[target++] = new SValue(newValue);
          }
        }
        // The rebuilt array, or null, goes back through SetStoredValue, so the subclass decides
        // how the card stores it.
        SetStoredValue(card, new SValue(replacedValue));
      }
    }

    /// <summary>
    /// Surrounding whitespace is removed, and null or whitespace-only text gives SValue.Empty
    /// instead of an empty string value.
    /// </summary>
    internal override SValue ParsePropertyValue(string printedValue)
    {
      if (printedValue == null)
        return SValue.Empty;
      printedValue = printedValue.Trim();
      if (printedValue == "")
        return SValue.Empty;
      return new SValue(printedValue);
    }

    /// <summary>
    /// For Level1 to Level3 the display text is the group initial from GetGroupingValue, so
    /// "tolkien" formats as "T" at Level1; for other kinds the full string is returned.
    /// </summary>
    protected override string FormatValue(SValue storedValue, CombineKind combine)
    {
      if (CombineKind.Level1 <= combine && combine <= CombineKind.Level3)
        return GetGroupingValue(storedValue, combine).AsString;
      else
      {
        if (storedValue.IsEmpty)
          return "";
        else
          return storedValue.AsString;
      }
    }

    /// <summary>
    /// Empty values write nothing; singular values become one string under Code and multiple values
    /// a string array.
    /// </summary>
    internal override void Write(JsonWriter json, ACard card)
    {
      var value = this.GetStoredValue(card);
      if (value.IsEmpty)
        return;
      if (this.Cardinality == CardinalityEnum.Singular)
        json.WriteStringValue(this.Code, value.AsString);
      else
        json.WriteStringValueArray(this.Code, value.AsArray);
    }

  #region Value Access
    internal override void WriteGroupingValue(JsonWriter json, GValue groupingValue, CombineKind combine)
    {
      json.WriteArrayItemString(groupingValue.AsString);
    }

    internal override GValue ReadGroupingValue(JsonParser json, CombineKind combine)
    {
      return new GValue(json.ReadString());
    }

    /// <summary>
    /// Uses String.CompareTo, which compares with the current culture rather than ordinally.
    /// </summary>
    internal override int CompareGroupingValues(GValue groupingValue1, GValue groupingValue2, CombineKind combine)
    {
      return groupingValue1.AsString.CompareTo(groupingValue2.AsString);
    }

    /// <summary>
    /// Examples: "tolkien" gives "T" at Level1, "TO" at Level2 and "TOL" at Level3, while a
    /// two-letter "ab" at Level3 gives "AB"; an empty value gives one to three question marks.
    /// </summary>
    internal override GValue GetGroupingValue(SValue storedValue, CombineKind combine)
    {
      switch (combine)
      {
        // Unique and any unlisted kind fall through to None and group by the whole stored value.
        default:
        case CombineKind.None:
          return storedValue.AsGValue;
        case CombineKind.Level1:
          // These cases take the first 1, 2 or 3 characters, or all of a shorter value.
          return new GValue(storedValue.IsEmpty ? "?" : storedValue.AsString.Substring(0, 1).ToUpper());
        case CombineKind.Level2:
          return new GValue(storedValue.IsEmpty ? "??" : storedValue.AsString.Substring(0, Math.Min(2, storedValue.AsString.Length)).ToUpper());
        case CombineKind.Level3:
          return new GValue(storedValue.IsEmpty ? "???" : storedValue.AsString.Substring(0, Math.Min(3, storedValue.AsString.Length)).ToUpper());
      }
    }
  #endregion

  #region Known values
    /// <summary>
    /// Lower-bound binary search returning the first index whose item is not less than the value.
    /// Example: in [b, d, f], "d" returns 1 and "e" returns 2; a value greater than every item
    /// returns Count.
    /// </summary>
    static internal int BinarySearch(List<string> sortedList, string value)
    {
      int start = 0;
      int next = sortedList.Count;

      while (start < next)
      {
        int target = (start + next) / 2;
        // The list must already be sorted by the same culture-sensitive CompareTo, otherwise the
        // index found is meaningless.
        if (value.CompareTo(sortedList[target]) > 0)
          start = target + 1;
        else
          next = target;
      }
      return next;
    }

    /// <summary>
    /// Inserts the value at its lower-bound position, keeping the list sorted and free of
    /// duplicates.
    /// </summary>
    static internal void AddSorted(List<string> sortedList, string value)
    {
      lock (sortedList)          // Synchronize IF USED FROM MULTIPLE THREADS
      {
        int target = BinarySearch(sortedList, value);
        // At the end of the list, or when the item at that position differs, the value is new; an
        // equal item means it is already registered and nothing changes.
        if (target == sortedList.Count || sortedList[target] != value)
          sortedList.Insert(target, value);
      }
    }

    internal void RegisterKnownValue(string value)
    {
      AddSorted(this.knownValues, value);
    }

    /// <summary>
    /// A null array registers nothing; each entry is registered through its AsString form.
    /// </summary>
    internal void RegisterKnownValues(SValue[] values)
    {
      if (values != null)
      {
        for (var i = 0; i < values.Length; ++i)
          RegisterKnownValue(values[i].AsString);
      }
    }

    internal int KnownValuesCount
    {
      get
      {
        return knownValues.Count;
      }
    }

    /// <summary>
    /// Returns a fresh array in the list's sorted order, so callers can change it without touching
    /// knownValues.
    /// </summary>
    internal string[] GetKnownValues()
    {
      var result = new string[knownValues.Count];
      int index = 0;
      // This list has been sorted in AddSorted and this creates an ordered array too
      foreach (var knownValue in knownValues)
        result[index++] = knownValue;
      return result;
    }
  #endregion
  }

  /// <summary>
  /// Time properties are always singular and carry DateTime values; they group by year, month or
  /// day and write values as "YYYY/MM/DD:HH:MM:SS" strings.
  /// </summary>
  abstract class ATimeProperty : AProperty
  {
    /// <summary>
    /// Fallback returned by ParseSerializedValue for unreadable text, also the default value of
    /// LastTimeOpenedProperty.
    /// </summary>
    internal static readonly DateTime StartTime = DateTime.Parse("2012-11-19 12:00:00");

    protected ATimeProperty(string code, string interactiveNameKey, CombineKind[] combines, SortOrder[] sorts, bool isReadonly, DateTime? defaultValue, AProperty[] dependencies)
      : base(code, interactiveNameKey, combines, sorts, CardinalityEnum.Singular, isReadonly, new SValue(defaultValue), dependencies)
    {
    }

    /// <summary>
    /// Example: 1 November 2014 at 12:00:30 gives "2014/11/01:12:00:30", the same layout
    /// ParseSerializedValue reads back.
    /// </summary>
    internal static string GetSerializedValueFromDateTime(DateTime time)
    {
      // Format: YYYY'/'MM'/'DD':'HH':'MM':'SS
      return String.Format("{0:D4}/{1:D2}/{2:D2}:{3:D2}:{4:D2}:{5:D2}", time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second);
    }

    /// <summary>
    /// The key is expected to be one leading character followed by DateTime ticks; anything else
    /// after that character makes Int64.Parse throw.
    /// </summary>
    internal static DateTime GetTimeFromCSharpTicks(String bookCardKey)
    {
      // Example: ticks 12345678 divided by 10,000, the number of ticks per millisecond, gives
      // 1234, and multiplying back gives 12340000, dropping the sub-millisecond part.
      var ticks = Int64.Parse(bookCardKey.Substring("B".Length));
      // Eliminate fractions of milliseconds
      ticks /= 10 * 1000;
      ticks *= 10 * 1000;
      var start = new DateTime(ticks);
      // Eliminate milliseconds
      start = new DateTime(start.Year, start.Month, start.Day, start.Hour, start.Minute, start.Second);
      return start;
    }

    /// <summary>
    /// Accepts a bare year, a date, or a full date and time in the serialized layout, and returns
    /// StartTime for any other length or any field that is not a number.
    /// </summary>
    internal static DateTime ParseSerializedValue(string serializedValue)
    {
      // Short forms are padded to the full form with 09:00:00 as the time, so "2014" becomes
      // "2014/01/01:09:00:00" and "2014/11/01" becomes "2014/11/01:09:00:00".
      if (serializedValue.Length == "2014".Length)
        serializedValue += "/01/01:09:00:00";
      else if (serializedValue.Length == "2014/11/01".Length)
        serializedValue += ":09:00:00";
      if (serializedValue.Length == "2014/11/01:12:00:30".Length)
      {
        int year, month, day, hour, minute, second;
        // Each field is read at a fixed offset whose length is given by the matching part of the
        // sample string; the separator characters themselves are not checked.
        if (int.TryParse(serializedValue.Substring(0, "2014".Length), out year)
        && int.TryParse(serializedValue.Substring("2014/".Length, "11".Length), out month)
        && int.TryParse(serializedValue.Substring("2014/11/".Length, "01".Length), out day)
        && int.TryParse(serializedValue.Substring("2014/11/01:".Length, "12".Length), out hour)
        && int.TryParse(serializedValue.Substring("2014/11/01:12:".Length, "00".Length), out minute)
        && int.TryParse(serializedValue.Substring("2014/11/01:12:00:".Length, "30".Length), out second))
          return new DateTime(year, month, day, hour, minute, second);
      }
      return ATimeProperty.StartTime;
    }

    /// <summary>
    /// Null or empty text gives an empty value; any other text always yields a date, even if only
    /// the StartTime fallback.
    /// </summary>
    internal override SValue ParsePropertyValue(string printedValue)
    {
      if (printedValue == null || printedValue == "")
        return SValue.Empty;
      return new SValue(ATimeProperty.ParseSerializedValue(printedValue));
    }

    /// <summary>
    /// Level kinds show the grouping text, such as "2014" or "2014/11", while others show the full
    /// serialized time.
    /// </summary>
    protected override string FormatValue(SValue storedValue, CombineKind combine)
    {
      if (storedValue.IsEmpty)
        return "";
      DateTime time = storedValue.AsTime;
      if (CombineKind.Level1 <= combine && combine <= CombineKind.Level3)
        return this.GetGroupingValue(storedValue, combine).AsString;
      else
        return GetSerializedValueFromDateTime(time);
    }

    /// <summary>
    /// Empty values and values with ticks 0, such as a cleared publication date, produce no JSON
    /// entry.
    /// </summary>
    internal override void Write(JsonWriter json, ACard card)
    {
      var value = this.GetStoredValue(card);
      if (value.IsEmpty)
        return;
      if (value.AsTime.Ticks != 0)
        json.WriteTimeValue(this.Code, value.AsTime);
    }

  #region Value Access
    /// <summary>
    /// Unique and None grouping values hold DateTime and are written in serialized form; level
    /// grouping values are already strings and are written as they are.
    /// </summary>
    internal override void WriteGroupingValue(JsonWriter json, GValue groupingValue, CombineKind combine)
    {
      if (combine == CombineKind.Unique || combine == CombineKind.None)
        json.WriteArrayItemString(GetSerializedValueFromDateTime(groupingValue.AsTime));
      else
        json.WriteArrayItemString(groupingValue.AsString);
    }

    /// <summary>
    /// Only Unique and None grouping values can be read back; level groupings throw
    /// NotSupportedException here.
    /// </summary>
    internal override GValue ReadGroupingValue(JsonParser json, CombineKind combine)
    {
      if (combine == CombineKind.Unique || combine == CombineKind.None)
        return new GValue(json.ReadDateTime());
      else
        throw new NotSupportedException();
    }

    /// <summary>
    /// Unique and None values compare chronologically, level strings through
    /// ADateProperty.CompareLevelStrings.
    /// </summary>
    internal override int CompareGroupingValues(GValue groupingValue1, GValue groupingValue2, CombineKind combine)
    {
      // We can compare both chronological dates and grouped dates
      if (combine == CombineKind.Unique || combine == CombineKind.None)
        return groupingValue1.AsTime.CompareTo(groupingValue2.AsTime);
      else
        return ADateProperty.CompareLevelStrings(groupingValue1.AsString, groupingValue2.AsString);
    }

    /// <summary>
    /// AsTime is read before the switch, but only the level cases use it. Example: 1 March 2014
    /// gives "2014" at Level1, "2014/3" at Level2 and "2014/3/1" at Level3, with no zero padding.
    /// </summary>
    internal override GValue GetGroupingValue(SValue storedValue, CombineKind combine)
    {
      DateTime time = storedValue.AsTime;
      switch (combine)
      {
        // In case of time, for the moment, None is the same as Unique (utterly)
        default:
        case CombineKind.None:
          return storedValue.AsGValue;
        case CombineKind.Level1:
          return new GValue(time.Year.ToString());
        case CombineKind.Level2:
          return new GValue(time.Year.ToString() + "/" + time.Month.ToString());
        case CombineKind.Level3:
          return new GValue(time.Year.ToString() + "/" + time.Month.ToString() + "/" + time.Day.ToString());
      }
    }
  #endregion
  }
#endregion

#region Interactive Name and Form
  /// <summary>
  /// Grouping value wrapping any object; the default struct holds null and counts as empty.
  /// </summary>
  struct GValue
  {
    readonly object value;

    internal GValue(object value)
    {
      this.value = value;
    }

    /// <summary>
    /// Compares with the wrapped object's Equals, so a string and a DateTime are never equal.
    /// </summary>
    internal bool IsEqualTo(GValue that)
    {
      return this.value.Equals(that.value);
    }

    internal bool IsEmpty
    {
      get
      {
        return this.value == null;
      }
    }

    internal bool NotEmpty
    {
      get
      {
        return this.value != null;
      }
    }

    /// <summary>
    /// Wraps the same object in an SValue without conversion.
    /// </summary>
    internal SValue AsSValue
    {
      get
      {
        return new SValue(this.value);
      }
    }

    internal static GValue Empty
    {
      get
      {
        return new GValue();
      }
    }

    /// <summary>
    /// These accessors unbox or cast the wrapped object, so a type mismatch throws
    /// InvalidCastException; AsString returns null for an empty value, while the value-type
    /// accessors throw on it.
    /// </summary>
    internal int AsInt
    {
      get
      {
        return (int)value;
      }
    }

    internal float AsFloat
    {
      get
      {
        return (float)value;
      }
    }

    internal string AsString
    {
      get
      {
        return (string)value;
      }
    }

    internal DateTime AsDate
    {
      get
      {
        return (DateTime)value;
      }
    }

    internal DateTime AsTime
    {
      get
      {
        return (DateTime)value;
      }
    }

    /// <summary>
    /// Text for diagnostics: DateTime values are shown as raw ticks, and types other than string,
    /// int, float and DateTime show as "Unexpected".
    /// </summary>
    public override string ToString()
    {
      if (this.value == null)
        return "Undefined";
      else if (value is string)
        return AsString;
      else if (value is int)
        return AsInt.ToString();
      else if (value is float)
        return AsFloat.ToString();
      else if (value is DateTime)
        return ((DateTime)value).Ticks.ToString();
      else
        return "Unexpected";
    }
  }

  /// <summary>
  /// Maps each name form to the suffix appended to a property's InteractiveNameKey.
  /// </summary>
  static class NameForm
  {
    static string[] nameSuffixes = new String[] { "", "_by", "_add", "_change", "_delete", "_all" };

    /// <summary>
    /// The enum's integer value indexes the suffix array directly, so the six suffixes must stay in
    /// the same order as the NameFormEnum values 0 to 5.
    /// </summary>
    internal static string GetSuffix(NameFormEnum form)
    {
      return nameSuffixes[(int)form];
    }
  }
#endregion
}
