/*
 * Keeps the ordered list of OPDS catalog sources in two registries: a built-in one created on
 * first use, and a current one that callers change through OpdsSources and that is stored as JSON
 * in the library folder. EnsureCurrentAndBuiltinRegistrysAsync must run first. It parses the saved
 * file, or clones the built-in list when nothing usable was read, and otherwise moves built-in
 * sources with a newer promotion version to the top and saves. Stringify and Parse share one JSON
 * layout. The current list can also be rendered as an Atom/OPDS navigation feed, and typed
 * addresses are normalized against the built-in hosts.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using Windows.Storage;

namespace Scriptorium
{
    /// <summary>
    /// Holds one registry: a format version, an ordered list of sources and a promotions map. The
    /// static members keep the single built-in instance and the single current instance for the
    /// whole app.
    /// </summary>
    internal sealed class OpdsRegistry
    {
        /// <summary>
        /// Passed to OpdsFeed2 as the address of the feed that GetAsOpdsFeedAsync builds from the
        /// current registry.
        /// </summary>
        internal const String OpdsRegistryUri = "bbr://opdssourcesregistry/";
        /// <summary>
        /// Name of the JSON file inside the library folder that
        /// EnsureCurrentAndBuiltinRegistrysAsync reads and SaveCurrentRegistryAsync writes.
        /// </summary>
        private const String OpdsRegistryFileName = "OpdsRegistry.json";
        /// <summary>
        /// Stringify always writes this value, whatever version was parsed. Parse also uses it as
        /// the default when the JSON has no version key.
        /// </summary>
        private const String OpdsRegistryFormatVersionCurrent = "1.0";

        // live library images locations
        private const String genericOpdsLogoImage = "ms-appx-web:///images/catalogs/Books.jpg";

        // OPDS registry fields
        private String opdsRegistryFormatVersion;
        /// <summary>
        /// List order is display order, and promoted sources are inserted at index 0.
        /// </summary>
        private List<OpdsSource>              opdsSources;
        /// <summary>
        /// Maps a source Href to the promotion version last applied to it. A missing key counts as
        /// 0, so a built-in PromotionVersion above 0 is applied once and not again until it is
        /// raised.
        /// </summary>
        private Dictionary<String,int>        promotions;

        /// <summary>
        /// Created lazily by EnsureBuiltinOpdsRegistry and never replaced. It is the template the
        /// current registry is cloned from, and the reference list for promotions and host
        /// matching.
        /// </summary>
        private static OpdsRegistry builtinRegistry = null;
        /// <summary>
        /// Null until EnsureCurrentAndBuiltinRegistrysAsync completes its first run.
        /// SaveCurrentRegistryAsync, GetCurrentOpdsLogo and GetAsOpdsFeedAsync all dereference it
        /// without a check.
        /// </summary>
        private static OpdsRegistry currentRegistry = null;
        /// <summary>
        /// Set only on the first EnsureCurrentAndBuiltinRegistrysAsync call. Later calls with a
        /// different folder do not change it, so saves go to the folder given first.
        /// </summary>
        private static StorageFolder libraryFolder;

        /// <summary>
        /// A null promotions map becomes an empty dictionary, so the promotion code can index it
        /// without checks. opdsSources is stored as given and must not be null, because Clone,
        /// Stringify and the static methods index it directly.
        /// </summary>
        internal OpdsRegistry(String opdsRegistryFormatVersion, Dictionary<String,int> promotions, List<OpdsSource> opdsSources)
        {
            this.opdsRegistryFormatVersion = opdsRegistryFormatVersion;
            this.promotions = promotions != null ? promotions : new Dictionary<String,int>();
            this.opdsSources = opdsSources;
        }

        /// <summary>
        /// Copies each source through OpdsSource.Clone and the promotions into a new dictionary.
        /// Adding, removing or reordering entries in the copy therefore leaves the original's list
        /// and map, above all the built-in ones, untouched.
        /// </summary>
        internal OpdsRegistry Clone()
        {
            List<OpdsSource> closedList = new List<OpdsSource>();
            for (int i = 0; i < this.opdsSources.Count; i ++)
            {
                closedList.Add(this.opdsSources[i].Clone());
            }
            Dictionary<String,int> closedPromotions = new Dictionary<String,int>();
            foreach (var promo in this.promotions)
                closedPromotions.Add(promo.Key, promo.Value);
            return new OpdsRegistry(this.opdsRegistryFormatVersion, closedPromotions, closedList);
        }

        /// <summary>
        /// Returns the live list, not a copy. Changes made through it reach the file only when
        /// SaveCurrentRegistryAsync runs.
        /// </summary>
        internal List<OpdsSource> OpdsSources { get { return this.opdsSources; } }
        /// <summary>
        /// Null until EnsureCurrentAndBuiltinRegistrysAsync has run.
        /// </summary>
        internal static OpdsRegistry CurrentRegistry { get { return currentRegistry; } }
        internal static String GenericOpdsLogoImage { get { return OpdsRegistry.genericOpdsLogoImage; } }

        /// <summary>
        /// Serializes to the layout Parse reads: an object with the format version, an optional
        /// promotions object of href-to-integer pairs, and an opdsSources array whose elements
        /// OpdsSource.Write fills in one by one.
        /// </summary>
        private String Stringify()
        {
            JsonWriter jsonWriter = new JsonWriter(new StringWriter());
            jsonWriter.WriteObjectStart();
            jsonWriter.WriteStringValue("opdsRegistryFormatVersion", OpdsRegistryFormatVersionCurrent);
            // Promotions are left out when empty. Parse treats a missing key as no promotions,
            // while a present value that is not an object would make it reject the file.
            if (this.promotions != null && this.promotions.Count > 0)
            {
                jsonWriter.WriteKey("promotions");
                jsonWriter.WriteObjectStart();
                foreach (var promo in this.promotions)
                {
                    jsonWriter.WriteIntValue(promo.Key, promo.Value);
                }
                jsonWriter.WriteObjectEnd();
            }
            // The key is written even for an empty list, giving an empty array, which Parse reads
            // back as a registry with no sources.
            jsonWriter.WriteKey("opdsSources");
            jsonWriter.WriteArrayStart();
            for (int i = 0; i < this.OpdsSources.Count; i++)
            {
                jsonWriter.WriteArrayItem();
                this.OpdsSources[i].Write(jsonWriter);
            }
            jsonWriter.WriteArrayEnd();

            jsonWriter.WriteObjectEnd();
            return jsonWriter.GetString();
        }

        /// <summary>
        /// Reads the layout Stringify writes and returns null on an unknown key, on a promotions
        /// value that is not an object, or on any exception from the parser. A null result makes
        /// EnsureCurrentAndBuiltinRegistrysAsync fall back to the built-in list, so one bad key
        /// discards the whole saved file.
        /// </summary>
        private static OpdsRegistry Parse(String jsonText)
        {
            JsonParser jsonParser = new JsonParser(new StringReader(jsonText));
            bool abort = false;
            // Default kept when the file has no version key.
            String opdsRegistryFormatVersion = OpdsRegistryFormatVersionCurrent;
            Dictionary<String,int> promotions = null;
            List<OpdsSource> opdsSources = new List<OpdsSource>();
            try
            {
                // If the top-level value is not an object, it is skipped and abort stays false.
                // The result is then an empty registry with no sources and an empty promotions
                // map, not null.
                if (jsonParser.ReadObjectStart())
                {
                    do
                    {
                        String key = jsonParser.ReadKeyName();
                        switch (key)
                        {
                            case "opdsRegistryFormatVersion":
                                opdsRegistryFormatVersion = jsonParser.ReadString();
                                break;
                            case "promotions":
                                if (jsonParser.ReadObjectStart())
                                {
                                    promotions = new Dictionary<String,int>();
                                    do
                                    {
                                        String pHref = jsonParser.ReadKeyName();
                                        int version = jsonParser.ReadInt();
                                        // On a duplicate href only the first version read is kept,
                                        // so Add never meets an existing key.
                                        if (!promotions.ContainsKey(pHref))
                                            promotions.Add(pHref, version);
                                    } while (jsonParser.ReadComma());
                                    jsonParser.ReadObjectEnd();
                                }
                                else
                                {
                                    // A promotions value that is not an object marks the whole
                                    // registry as rejected, even though reading continues past it.
                                    abort = true;
                                    jsonParser.ReadNull();
                                }
                                break;
                            case "opdsSources":
                                if (jsonParser.ReadArrayStart())
                                {
                                    do
                                    {
                                        // Sources that OpdsSource.Read returns as null are
                                        // dropped, and the rest of the array is kept.
                                        OpdsSource opdsSource = OpdsSource.Read(jsonParser);
                                        if (opdsSource != null) opdsSources.Add(opdsSource);
                                    } while (jsonParser.ReadComma());
                                    jsonParser.ReadArrayEnd();
                                }
                                else
                                {
                                    // An empty list, as saved after the last source is deleted.
                                    jsonParser.ReadArrayEnd();
                                }
                                break;
                            // Unknown keys are skipped with ReadValue so reading stays in step,
                            // but they still cause the registry to be rejected, and the error is
                            // counted.
                            default:
                                abort = true;
                                AnalyticsTracker.CountError(16);
                                jsonParser.ReadValue();
                                break;
                        }
                    } while (jsonParser.ReadComma());
                    jsonParser.ReadObjectEnd();
                }
                else
                {
                    jsonParser.ReadValue();
                }
            }
            catch (Exception)
            {
                // Any exception thrown while reading is counted and also yields null.
                abort = true;
                AnalyticsTracker.CountError(91);
            }

            if (!abort)
                return new OpdsRegistry(opdsRegistryFormatVersion, promotions, opdsSources);
            else
                return null;
        }

        /// <summary>
        /// Needs both currentRegistry and libraryFolder, which are set only inside
        /// EnsureCurrentAndBuiltinRegistrysAsync; calling this earlier dereferences null.
        /// </summary>
        internal async static Task SaveCurrentRegistryAsync()
        {
            String jsonText = OpdsRegistry.currentRegistry.Stringify();
            await BookFileHelper.CreateFileByPathAsync(OpdsRegistry.libraryFolder, OpdsRegistryFileName, jsonText);
            return;
        }

        /// <summary>
        /// Does its work only while currentRegistry is null, so the first call loads and promotes,
        /// and later calls return at once. The built-in registry is ensured first because both the
        /// fallback and the promotion pass read it.
        /// </summary>
        internal async static Task EnsureCurrentAndBuiltinRegistrysAsync(StorageFolder libraryFolder)
        {
            if (OpdsRegistry.currentRegistry == null)
            {
                EnsureBuiltinOpdsRegistry();
                // load currentRegistry
                OpdsRegistry.libraryFolder = libraryFolder;
                try
                {
                    // A missing or unreadable file throws into the empty catch below, and a file
                    // that Parse rejects yields null. Both leave currentRegistry null for the
                    // fallback.
                    StorageFile file = await libraryFolder.GetFileAsync(OpdsRegistryFileName);
                    String contents = await FileIO.ReadTextAsync(file);
                    OpdsRegistry.currentRegistry = OpdsRegistry.Parse(contents);
                }
                catch (Exception)
                {
                }

                if (OpdsRegistry.currentRegistry == null)
                {
                    // No usable saved file: start from a copy of the built-in list, drop
                    // NotRecommended sources, and record each promoted source's version, so the
                    // promotion pass on a later start finds nothing new. Nothing is written here;
                    // the file appears on the first SaveCurrentRegistryAsync.
                    OpdsRegistry.currentRegistry = OpdsRegistry.builtinRegistry.Clone();
                    int i = OpdsRegistry.currentRegistry.OpdsSources.Count;
                    // Walks backwards so that RemoveAt(i) shifts only entries already visited.
                    while (i-- > 0)
                    {
                        OpdsSource src = OpdsRegistry.currentRegistry.opdsSources[i];
                        if (src.NotRecommended)
                            OpdsRegistry.currentRegistry.opdsSources.RemoveAt(i);
                        else if (src.PromotionVersion > 0)
                            OpdsRegistry.currentRegistry.promotions[src.Href] = src.PromotionVersion;
                    }
                }
                else
                {
                    // Saved registry found: bring in each built-in source whose promotion version
                    // is higher than the one recorded for its href, and save only if something
                    // changed.
                    bool update = false;
                    // Built-in entries are visited last to first, and each promoted one is
                    // inserted at index 0, so they end up at the top in built-in order. Example:
                    // with promoted built-ins A at index 0 and B at index 15, B is inserted first
                    // and then A in front of it, giving A, B, then the rest.
                    for (int builtinIdx = OpdsRegistry.builtinRegistry.opdsSources.Count-1; builtinIdx >= 0; builtinIdx--)
                    {
                        OpdsSource builtinOpdsSource = OpdsRegistry.builtinRegistry.opdsSources[builtinIdx];
                        if (builtinOpdsSource.PromotionVersion > 0)
                        {
                            // this opdsSource is promotable
                            int promoVersion = builtinOpdsSource.PromotionVersion;
                            // An href absent from promotions counts as version 0. Example:
                            // built-in version 1 against stored 0 applies the promotion. Once 1 is
                            // stored it is not applied again, so a source later removed from the
                            // list stays removed until the built-in version rises to 2.
                            int currentPromoVersion = OpdsRegistry.currentRegistry.promotions.ContainsKey(builtinOpdsSource.Href) ? OpdsRegistry.currentRegistry.promotions[builtinOpdsSource.Href] : 0;
                            if (currentPromoVersion < promoVersion)
                            {
                                // apply promotion
                                AnalyticsTracker.CountOpdsSourcePromoted();
                                // Every current entry with the same href is removed first,
                                // whatever its other fields, so the promoted copy replaces it
                                // rather than appearing twice.
                                for (int i = OpdsRegistry.currentRegistry.opdsSources.Count-1; i >= 0; i--)
                                {
                                    if (OpdsRegistry.currentRegistry.opdsSources[i].Href == builtinOpdsSource.Href)
                                        OpdsRegistry.currentRegistry.opdsSources.RemoveAt(i);
                                }
                                // A clone is inserted, so later edits to the current list never
                                // reach the built-in instance.
                                OpdsRegistry.currentRegistry.opdsSources.Insert(0, builtinOpdsSource.Clone());
                                OpdsRegistry.currentRegistry.promotions[builtinOpdsSource.Href] = promoVersion;
                                update = true;
                            }
                        }
                    }
                    // A load that applies no promotion leaves the file untouched.
                    if (update)
                        await OpdsRegistry.SaveCurrentRegistryAsync();
                }
            }
        }

        /// <summary>
        /// Builds the fixed built-in list on first use and returns the same instance afterwards.
        /// Order matters: promotions keep this order at the top of the current list, and
        /// ValidateOpdsHref and GetOpdsSourceFromBuiltinRegistry return the first matching entry.
        /// NotRecommended sources stay here for matching but are left out of a fresh current list
        /// and of the feed.
        /// </summary>
        private static OpdsRegistry EnsureBuiltinOpdsRegistry()
        {
            if (OpdsRegistry.builtinRegistry == null)
            {
                // Two entries share one href, and the second of them is NotRecommended. Lookups by
                // exact href or by host always reach the first of the two.
                OpdsRegistry.builtinRegistry = new OpdsRegistry(OpdsRegistryFormatVersionCurrent, new Dictionary<String,int>(), new List<OpdsSource>()
                {
                    new OpdsSource("ЛитРес","http://opds.litres.ru/?lfrom=14411093","ms-appx-web:///images/catalogs/LitRes.png","Russian: ЛитРес – магазин электронных и аудиокниг. Свыше 380 тысяч лицензионных электронных книг. Самые популярные и читаемые книги, новинки и бестселлеры.", false, 1),
                    new OpdsSource("Feed Books","http://www.feedbooks.com/site/free_books.atom","ms-appx-web:///images/catalogs/FeedBooks.png","English: Feedbooks is an ebook retailer, connected to a large ecosystem of reading systems and social networks. Every month, Feedbooks distributes millions of books to an increasingly growing community of readers."),
                    new OpdsSource("Gutenberg","http://www.gutenberg.org/ebooks/?format=opds","ms-appx-web:///images/catalogs/Gutenberg.png","English: Project Gutenberg offers over 40,000 free ebooks: choose among free epub books"),
                    new OpdsSource("O'Reilly Publishing","http://catalog.oreilly.com/stanza/main.xml","ms-appx-web:///images/catalogs/ORailly.jpg","O'Reilly spreads the knowledge of innovators through its technology books, online services, magazines, research, and tech conferences.", NotRecommended:true),
                    new OpdsSource("All Romance EBooks","http://www.allromanceebooks.com/epub-feed.xml","ms-appx-web:///images/catalogs/AllRomanceEBooks.jpg","English: All Romance EBooks - All the romance you need from all the publishers you love...", NotRecommended:true),
                    new OpdsSource("Smash Words","http://www.smashwords.com/atom","ms-appx-web:///images/catalogs/SmashWords.jpg", "English: Smashwords is the world's largest distributor of indie ebooks.  We make it fast, free and easy for any author or publisher, anywhere in the world, to publish and distribute ebooks to the major retailers"),
                    new OpdsSource("Book Gluton", "http://www.bookglutton.com/api/stanza","ms-appx-web:///images/catalogs/BookGluton.jpg", "English: BookGlutton has the only Web-only book publishing platform. Using the Epub book format, you can upload, set your price, and track your sales. Your readers are part of your publishing network, and we enable direct lines of communication between reading groups and you. It's not for everyone in publishing, but it's for the forward-thinking ones", NotRecommended:true),
                    new OpdsSource("The Pragmatic Bookshelf", "http://pragprog.com/magazines.opds","ms-appx-web:///images/catalogs/PragProg.jpg", "English: The Pragmatic Programmers is an agile publishing and training company. We’re here because we want to improve the lives of developers. We do this by creating timely, practical books and working with the Pragmatic Studio to create the best developer training there is"),
                    new OpdsSource("Plough Publishing", "http://www.plough.com/ploughCatalog_opds.xml","ms-appx-web:///images/catalogs/PloughPublishing.jpg", "Browse our collection of free Christian eBooks and timely articles to read online.", NotRecommended:true),
                    new OpdsSource("Books OnBoard", "http://www.booksonboard.com/xml/catalog.atom","ms-appx-web:///images/catalogs/BooksOnBoard.jpg", "BooksOnBoard, the largest independent eBook store, serves over 250,000 registered customers", NotRecommended:true),
                    new OpdsSource("Book Server", "http://bookserver.archive.org/catalog/","ms-appx-web:///images/catalogs/BookServer.png", "English: The Internet Archive has just unveiled the BookServer project, which will allow users to find, buy, or borrow digital books from sources all across the web. The system, built on an open architecture and using open book formats, promises that the books housed there will work on any device whether that's a laptop, PC, smartphone, game console, or one of the myriad of e-Readers like Amazon's Kindle."),
                    new OpdsSource("Many Books", "http://manybooks.net/opds/index.php","ms-appx-web:///images/catalogs/ManyBooks.png", "English: Browse through the most popular titles, recommendations, or recent reviews from our visitors. Perhaps you'll find something interesting in the special collections. There are more than 29,000 eBooks available for Kindle, Nook, iPad and most other eReaders, and they're all free!"),
                    new OpdsSource("Writely Done", "https://writelydone.com/opds/catalog.atom","ms-appx-web:///images/catalogs/WritelyDone.png", "English: WritelyDone™ is a free service that connects writers with publish\u00ADing pro\u00ADfess\u00ADion\u00ADals.", NotRecommended:true),
                    new OpdsSource("Calibre", "http://calibre-library.example/opds","ms-appx-web:///images/catalogs/Calibre.png", "English: Calibre - free and open source e-book library", NotRecommended:true),
                    new OpdsSource("Baen EBooks", "http://www.baenebooks.com/stanza.aspx","ms-appx-web:///images/catalogs/BaenEBooks.jpg", "English: Baen EBooks, purveyors of DRM-free ebooks. This means you can enjoy your ebooks on as many eReaders as you choose for no additional cost."),
                    new OpdsSource("Mises", "http://mises.org/catalog/",OpdsRegistry.genericOpdsLogoImage , "English: Mises Institute - this site offers many thousands of hours of audio and video, thousands of free books in the literature section along with the full run of rare and wonderful journals, biographies and bibliographies of great economists, an active bookstore with outstanding titles as well as ties and shirts, and a full community with forums, chat, user blogs, and more.", NotRecommended:true),
                    new OpdsSource("Tuebl.ca", "http://www.tuebl.ca/catalog",OpdsRegistry.genericOpdsLogoImage, "English: Tuebl (Canadian web site). The Ultimate Ebook Library - helping authors get their books in the hands of readers.", false, 1),
                    new OpdsSource("Tuebl", "http://www.tuebl.ca/catalog",OpdsRegistry.genericOpdsLogoImage, "English: Tuebl. The Ultimate Ebook Library - helping authors get their books in the hands of readers.", NotRecommended:true),
                    new OpdsSource("EPub Bud", "http://www.epubbud.com/feeds/catalog.atom","ms-appx-web:///images/catalogs/ePubBud.jpg", "English EPub Bud - This site does not have any intention of making any money, ever. Bandwidth and storage are cheap. We just want everybody to have an easy way to find, share, and self-publish their own free children's ebooks, whether the audience is just their own kids or the whole world.", NotRecommended:true),
                    new OpdsSource("Флибуста","http://flibusta.net/opds","ms-appx-web:///images/catalogs/Flibusta.jpg", "Russian: Флибуста - независимый библиотечный ресурс. Библиотека действует по принципу вики. Это означает, что добавление книг, авторов и любой другой информации производится пользователями.", NotRecommended:true),
                    new OpdsSource("КулЛиб - Классная библиотека","http://coollib.net/opds","ms-appx-web:///images/catalogs/CoolLib.jpg", "Russian: КулЛиб - электронная библиотека с открытым содержимым, является добровольным сообществом личностей и групп, создающих общее хранилище книжной литературы (библиотеку). Строение КулЛиб, основанное по принципу Wiki, позволяет любому, кто имеет доступ к Интернету и браузер, изменять её содержание. Каждый пользователь может непосредственно участвовать в жизни библиотеки, загружая и обрабатывая книги. Все книги можно скачать бесплатно.", NotRecommended:true),
                    new OpdsSource("EPub Books.ru","http://www.epubbooks.ru/index.xml","ms-appx-web:///images/catalogs/EPubBooksRu.png", "Russian: epubbooks.ru - это билиотека электронных книг в формате epub. Здесь собрано несколько десятков тысяч книг, часть из которых бесплатна, а часть - можно купить (только через сайт)"),
                    new OpdsSource("FbReader","http://data.fbreader.org/catalogs/litres/index.php","ms-appx-web:///images/catalogs/LitRes.png", "Russian: ЛитРес – магазин электронных и аудиокниг. Свыше 380 тысяч лицензионных электронных книг и аудиокниг. Форматы для iPad, iPhone, Google Android, Windows Phone 7 и ридеров. Купить и скачать книги можно и без регистрации. Самые популярные и читаемые книги, новинки и бестселлеры, отзывы, рекомендации, популярные авторы", NotRecommended:true),
                    new OpdsSource("Zone4iPhone","http://www.zone4iphone.ru/catalog.php",OpdsRegistry.genericOpdsLogoImage,"Russian: Zone4iPhone - На нашем сайте вы можете бесплатно найти ссылки для скачивания электронных книг на русском языке."),
                    new OpdsSource("LibRusEc","http://lib.rus.ec/opds","ms-appx-web:///images/catalogs/LibRuSec.jpg", "Russian: LibRuSec - Много книг на русском языке", NotRecommended:true),
                    new OpdsSource("Внуки","http://books.vnuki.org/opds.xml",OpdsRegistry.genericOpdsLogoImage, "Russian: Book Library", NotRecommended:true),
                    new OpdsSource("Chitanka","http://chitanka.info/catalog.opds","ms-appx-web:///images/catalogs/Chitanka.jpg", "Bulgarian: В Моята библиотека посетителите имат възможността да се запознаят с творчеството на относително голям брой български и чуждестранни автори."),
                    new OpdsSource("Wolne Lektury","http://www.wolnelektury.pl/opds/","ms-appx-web:///images/catalogs/Wolnelektury.jpg", "Polish: Wolne Lektury is a pro bono project developed by the Modern Poland Foundation in cooperation with Polish libraries. The majority of books in the library are free of copyright and are in the public domain, which means that they can be freely published and redistributed"),
                    new OpdsSource("Legimi","http://www.legimi.com/opds/root.atom","ms-appx-web:///images/catalogs/Legimi.png", "Polish: Legimi", NotRecommended:true),
                    new OpdsSource("EBooks Gratuits","http://www.ebooksgratuits.com/opds/index.php","ms-appx-web:///images/catalogs/EBooksGratuits.jpg", "French: Vous trouverez sur ce site tous les ebooks publiés par notre groupe, ainsi que les ebooks publiés par nos partenaires. Les ebooks du groupe vous sont proposés en plusieurs formats : Mobipocket Reader, eReader, BBeB Book Sony Reader, ePub, Acrobat Reader."),
                    new OpdsSource("Atramenta","http://www.atramenta.net/opds/catalog.atom","ms-appx-web:///images/catalogs/Atramenta.jpg", "French: Atramenta - Des milliers d'oeuvres du domaine public et d'auteurs contemporaires, toutes gratuites, à lire en ligne ou à télécharger en ebook pour lecture sur ordinateur, tablette, liseuse ou smartphone."),
                    new OpdsSource("YouScribe","http://opds.youscribe.com/Catalog/catalog.xml","ms-appx-web:///images/catalogs/YouScribe.jpg", "French: Youscribe - Faites vous connaître ! Publiez vos documents en quelques clics."),
                    new OpdsSource("Revues","http://bookserver.revues.org/",OpdsRegistry.genericOpdsLogoImage, "French: Revues",NotRecommended:true),
                    new OpdsSource("Shucang","http://www.shucang.com/s/index.php",OpdsRegistry.genericOpdsLogoImage, "Chinese: Shucang",NotRecommended:true ),
                    new OpdsSource("YzSc","http://opds.yzsc.com.cn",OpdsRegistry.genericOpdsLogoImage, "Chinese: Yzsc"),
                    new OpdsSource("Beam Ebooks","http://stanza.beam-ebooks.de/","ms-appx-web:///images/catalogs/BeamEBooks.png", "German: Beam EBooks - Unsere eBooks können auf nahezu jedem Lesegerät genutzt werden. Egal ob PC, Mac, Kindle, iPad oder sonstigem Reader."),
                    new OpdsSource("Izzys Public Domain Library (en)", "http://ebooks.qumran.org/opds/?lang=en","ms-appx-web:///images/catalogs/Izzys.png", "Public Domain eBooks mit miniCalOPe", NotRecommended:true),
                    new OpdsSource("Izzys Public Domain Library (de)", "http://ebooks.qumran.org/opds/?lang=de","ms-appx-web:///images/catalogs/Izzys.png", "Public Domain eBooks mit miniCalOPe", NotRecommended:true),
                    new OpdsSource("TatsuZine","http://tatsu-zine.com/catalogs.opds",OpdsRegistry.genericOpdsLogoImage, "Japanese: TatsuZine", NotRecommended:true),
                });
            }
            return OpdsRegistry.builtinRegistry;
        }

        /// <summary>
        /// Returns the logo of the first current source whose Href HrefResolver judges to be on the
        /// same domain as the current base path, or the generic logo when none is. Requires
        /// currentRegistry to be loaded.
        /// </summary>
        internal static String GetCurrentOpdsLogo()
        {
            for (int i = 0; i < OpdsRegistry.currentRegistry.OpdsSources.Count; i ++)
            {
                OpdsSource catalog = OpdsRegistry.currentRegistry.OpdsSources[i];
                try
                {
                    if (HrefResolver.CurrentBasePathComesFromTheSameDomain(catalog.Href))
                    {
                        return catalog.Logo;
                    }
                }
                catch (Exception)
                {
                    // A source whose Href makes the domain check throw is counted and skipped, so
                    // one malformed entry does not hide later matches.
                    AnalyticsTracker.CountError(15);
                    continue;
                }
            }
            return OpdsRegistry.GenericOpdsLogoImage;
        }

        /// <summary>
        /// Renders the current registry as an Atom/OPDS navigation feed wrapped in OpdsFeed2,
        /// loading the registries first if needed.
        /// </summary>
        internal async static Task<OpdsFeed2> GetAsOpdsFeedAsync(StorageFolder libraryFolder)
        {
            await OpdsRegistry.EnsureCurrentAndBuiltinRegistrysAsync(libraryFolder);
            // All text is passed through SecurityElement.Escape because the feed is built by
            // string concatenation; an unescaped & in an href query or < in a description would
            // make XDocument.Parse throw.
            String opdsFeedText =
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                "<feed xmlns=\"http://www.w3.org/2005/Atom\">" +
                "  <id>BOOK SOURCES</id>" +
                "  <title>" + SecurityElement.Escape(LocalizationService.GetString("catalogview_title")) + "</title>" +
                "  <content type=\"text\">" + SecurityElement.Escape(LocalizationService.GetString("catalogview_subtitle")) + "</content>";
            // Each entry uses the source href both as its Atom id and as its navigation link.
            for (int i = 0; i < OpdsRegistry.currentRegistry.opdsSources.Count; i ++)
            {
                OpdsSource source = OpdsRegistry.currentRegistry.opdsSources[i];
                // NotRecommended sources stay in the list but are left out of the feed.
                if (!source.NotRecommended)
                {
                    String logoContentType = "image/jpeg";
                    opdsFeedText +=
                        "<entry>" +
                            "<title>" + SecurityElement.Escape(source.Title) + "</title>" +
                            "<id>" + SecurityElement.Escape(source.Href) + "</id>" +
                            "<summary></summary>" +
                            "<link href=\"" + SecurityElement.Escape(source.Href) + "\" type=\"application/atom+xml;profile=opds-catalog;kind=navigation\" />" +
                            "<link href=\"" + SecurityElement.Escape(source.Logo) + "\" rel=\"http://opds-spec.org/image\" type=\"" + logoContentType + "\" />" +
                            "<content type=\"text\">" +
                               SecurityElement.Escape(source.Description) +
                            "</content>" +
                        "</entry>";
                }
            }
            opdsFeedText += "</feed>";
            // Nothing here catches a parse exception, so malformed XML reaches the caller.
            XDocument xmlDocument = XDocument.Parse(opdsFeedText);
            OpdsFeed2 builtinOpdsSourcesAsCatalogFeed = new OpdsFeed2(OpdsRegistry.OpdsRegistryUri, xmlDocument);
            return builtinOpdsSourcesAsCatalogFeed;
        }

        private static String GetHrefKey(String href)
        {
            HrefResolver uriHelper;
            try
            {
                uriHelper = new HrefResolver(href);
            }
            catch (Exception)
            {
                AnalyticsTracker.CountError(12);
                // An address HrefResolver cannot parse yields a single space instead of an
                // exception.
                return " ";
            }
            String hrefKey = uriHelper.Host.ToLower();
            if (hrefKey.StartsWith("www."))
            {
                hrefKey = hrefKey.Substring("www.".Length);
            }
            if (hrefKey.StartsWith("opds."))
            {
                hrefKey = hrefKey.Substring("opds.".Length);
            }
            if (hrefKey.StartsWith("stanza."))
            {
                hrefKey = hrefKey.Substring("stanza.".Length);
            }
            if (hrefKey.StartsWith("data."))
            {
                hrefKey = hrefKey.Substring("data.".Length);
            }
            if (hrefKey.StartsWith("m."))
            {
                hrefKey = hrefKey.Substring("m.".Length);
            }
            return hrefKey;
        }

        /// <summary>
        /// Normalizes a typed catalog address. Null or blank input gives null. An address on a
        /// built-in source's host gives that source's exact Href. Otherwise a well-formed address
        /// gives HrefResolver's canonical absolute form, and anything else gives null.
        /// </summary>
        internal static String ValidateOpdsHref(String href)
        {
            if (href == null)
                return null;
            href = href.Trim();
            if (href == "")
                return null;
            try
            {
                if (!href.StartsWith("http"))
                {
                    href = "http://" + href;
                }
                String hrefKey = GetHrefKey(href);
                // Matches against the built-in list, not the current one, so NotRecommended
                // sources and sources removed from the current list still match.
                OpdsRegistry registry = OpdsRegistry.EnsureBuiltinOpdsRegistry();
                for (int i = 0; i < registry.OpdsSources.Count; i ++)
                {
                    OpdsSource catalog = registry.OpdsSources[i];
                    try
                    {
                        // match the host itself as well as any of its subdomains
                        String catalogHostName = new Uri(catalog.Href).Host;
                        int idx = catalogHostName.ToLower().LastIndexOf(hrefKey);
                        // The key must end the catalog host and start either at its beginning or
                        // right after a dot. Example: key "example.org" matches host
                        // "opds.example.org" (idx 5, preceded by '.', 5 + 11 = 16 = length) but
                        // not "myexample.org" (idx 2, preceded by 'y').
                        if ((idx == 0 || (idx > 0 && catalogHostName[idx-1] == '.')) && idx + hrefKey.Length == catalogHostName.Length)
                        {
                            return catalog.Href;
                        }

                    }
                    catch (Exception)
                    {
                        // A built-in Href that Uri cannot parse is counted and skipped.
                        AnalyticsTracker.CountError(13);
                        continue;
                    }
                }
                // No built-in host matched, so the typed address is returned in canonical form if
                // it is well-formed.
                HrefResolver uriHelper = new HrefResolver(href);
                if (uriHelper.IsWellFormedOriginalString)
                    return uriHelper.AbsoluteCanonicalUri;
            }
            catch (Exception)
            {
                // Exceptions from the key or resolver steps are counted and end in null, like a
                // malformed address.
                AnalyticsTracker.CountError(14);
            }
            return null;
        }

        /// <summary>
        /// Finds a built-in source by exact, case-sensitive comparison of Href and returns the
        /// shared built-in instance itself, not a clone. Changing the returned object changes the
        /// template used for future clones and promotions.
        /// </summary>
        internal static OpdsSource GetOpdsSourceFromBuiltinRegistry(String href)
        {
            OpdsRegistry.EnsureBuiltinOpdsRegistry();
            for (int i = 0; i < builtinRegistry.OpdsSources.Count; i ++)
            {
                OpdsSource builtinOpdsSource = builtinRegistry.OpdsSources[i];
                if (builtinOpdsSource.Href == href)
                {
                    return builtinOpdsSource;
                }
            }
            return null;
        }
    }
}
