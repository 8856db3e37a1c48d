/*
 * Turns a genre given either as a short token or as a display name into one label of the form
 * "Group/Subgroup". Two static tables do the work: AddGenre fills token-to-label, and
 * AddGenreMapping fills simplified-name-to-token. EnsureGenres builds both the first time
 * GetUnifiedGenre is called. A lookup first tries the input as an exact token. On a miss it
 * simplifies the input with SimplifyName and goes through the name table to a token, then on to
 * that token's label. Input that matches neither comes back as given, and the single return passes
 * every result through HtmlBridge.OutStr.
 */
using System;
using System.Collections.Generic;
using Windows.Globalization;
using Windows.Foundation;
using System.Text.RegularExpressions;

namespace Scriptorium
{
    /// <summary>
    /// Every member is static, so both tables are shared by all callers and nothing is kept per
    /// instance.
    /// </summary>
    internal sealed class GenreLookup : IGenresClass
    {
        /// <summary>
        /// Maps a token to its label, for example "sf_fantasy" to "Фантастика/Фэнтези". The
        /// dictionary uses the default comparer, so keys match exactly and case-sensitively:
        /// "SF_FANTASY" misses here. EnsureGenres treats this field being null as the sign that
        /// neither table has been built yet.
        /// </summary>
        private static Dictionary<string, string> genreTokenToName;
        /// <summary>
        /// Maps a display name, stored after SimplifyName, to a token, for example
        /// "книгиопутешествиях" to "adv_geo". Nothing checks that each token here also has an entry
        /// in genreTokenToName, so a lookup through this table can still end without a label.
        /// </summary>
        private static Dictionary<string, string> genreNameToToken;     
            
        /// <summary>
        /// Worked example by name: "Книги о Путешествиях" is not a token, so it simplifies to
        /// "книгиопутешествиях". That key maps to "adv_geo", whose last registered label is
        /// "Приключения/Путешествия". Worked example by token: "det_crime" matches directly and
        /// gives "Детективы/Криминальные". A null argument throws ArgumentNullException from the
        /// first TryGetValue, before any fallback is reached.
        /// </summary>
        public static string GetUnifiedGenre(string genreNameOrToken)
        {
            // Must run before either dictionary is read; both fields are null until the first call
            // fills them.
            EnsureGenres();   
        
            string resGenre = null;
            
            // The exact token is tried first, so a string that is a token is never read as a name:
            // "sf" gives "Фантастика/Научная" without reaching the name table. Only on a miss is
            // the input simplified. Tokens are not simplified, so a token typed in another case
            // fails here.
            if (!genreTokenToName.TryGetValue(genreNameOrToken, out resGenre))
            {
                string token = null;
                // Because the key is simplified, name matching ignores case, spaces and
                // punctuation: "книги о путешествиях" and "Книги о Путешествиях" reach the same
                // entry.
                if (genreNameToToken.TryGetValue(SimplifyName(genreNameOrToken), out token))
                {
                    // A token stored by AddGenreMapping without an AddGenre entry (foreign_action,
                    // foreign_other) finds no label, and the name is passed on as given.
                    genreTokenToName.TryGetValue(token, out resGenre);
                }
            }
            
            // resGenre is still null when the token missed and either the simplified name was not
            // found or its token has no label. In every such case the input itself is used. For
            // example, a label passed back in, such as "Фантастика/Фэнтези", is neither a token
            // nor a known name, so it is returned as it stands.
            if (resGenre == null)
            {
                resGenre = genreNameOrToken;                               
            }
            
            // Labels from the table and unchanged input both take this one exit, so any output
            // handling in HtmlBridge.OutStr applies to both alike.
            return HtmlBridge.OutStr(resGenre);
        }
        
        /// <summary>
        /// Writes through the indexer, so registering a token again replaces its earlier label
        /// instead of throwing as Dictionary.Add would. EnsureGenres relies on this. For "banking",
        /// the call giving "Деловая/Финансы" runs first, and the later "Бизнес/Банковское дело" is
        /// the label that stays.
        /// </summary>
        private static void AddGenre(string token, string name, int code)
        {
            genreTokenToName[token] = name;
        }
        
        /// <summary>
        /// The key is the simplified name, so names that differ only in case, spacing or
        /// punctuation share one entry, and the later call wins. Repeating a name with the same
        /// token, as EnsureGenres does for many foreign-literature names, leaves the entry as it
        /// was.
        /// </summary>
        private static void AddGenreMapping(string name, string token, int code)
        {
            genreNameToToken[SimplifyName(name)] = token;
        }
        
        
        /// <summary>
        /// Lower-cases the name, then drops every character outside a-z, а-я and 0-9. This means
        /// spaces, punctuation and "ё" are all removed. For example, "Книги о Путешествиях" becomes
        /// "книгиопутешествиях".
        /// </summary>
        private static string SimplifyName(string name)
        {
            name = name.ToLower();
            // The ranges are lower-case only. That is why the lower-casing has to come first:
            // otherwise every capital letter would be stripped.
            // Digits are kept, so "Литература 18 века" and "Литература 19 века" stay two keys.
            Regex regex = new Regex("[^a-zа-я0-9]+");
            // Each run of unwanted characters is removed in one match. For example, "Боевики:
            // Прочее" becomes "боевикипрочее". Input made only of such characters becomes an empty
            // string. No mapped name simplifies to that, because each one keeps letters.
            name = regex.Replace(name, "");
            return name;
        }
        
                    
        /// <summary>
        /// Builds both tables on the first call and returns at once on later calls. The AddGenre
        /// calls come in blocks, and each repeat of a token replaces its label, so block order
        /// decides the final labels. A token that appears in a later block ends with that block's
        /// label. A token that appears only in the first block keeps its first label. The
        /// AddGenreMapping calls come last, but they store only token strings, so where they sit
        /// relative to AddGenre does not change any result.
        /// </summary>
        private static void EnsureGenres()
        {
            // Only the token table is checked. Both tables are assigned together just below, so a
            // non-null token table means the name table exists too.
            if (genreTokenToName != null)
            {
                return;
            }
            
            // Both tables start empty, and everything below fills them in place.
            genreTokenToName = new Dictionary<string, string>();
            genreNameToToken = new Dictionary<string, string>();
            
            
            // First block: a broad set of tokens with grouped labels. Many of these labels are
            // replaced further down; for example, "economics" ends as "Бизнес/Экономика" and
            // "detective" as "Детективы/Современные". Tokens never repeated, such as "det_maniac",
            // "thriller" or "sf_epic", keep the labels given here.
            AddGenre("economics_ref", "Деловая/Деловая", 3);
            AddGenre("popular_business", "Деловая/Карьера, кадры", 3);
            AddGenre("org_behavior", "Деловая/Маркетинг, PR", 3);
            AddGenre("banking", "Деловая/Финансы", 3);
            AddGenre("economics", "Деловая/Экономика", 3);
            AddGenre("det_action", "Детективы/Боевики", 3);
            AddGenre("detective", "Детективы/Детективы", 3);
            AddGenre("det_irony", "Детективы/Иронические", 3);
            AddGenre("det_history", "Детективы/Исторические", 3);
            AddGenre("det_classic", "Детективы/Классические", 3);
            AddGenre("det_crime", "Детективы/Криминальные", 3);
            AddGenre("det_hard", "Детективы/Крутые", 3);
            AddGenre("det_political", "Детективы/Политические", 3);
            AddGenre("det_police", "Детективы/Полицейские", 3);
            AddGenre("det_maniac", "Детективы/Маньяки", 3);
            AddGenre("det_su", "Детективы/Советские", 3);
            AddGenre("thriller", "Детективы/Триллеры", 3);
            AddGenre("det_espionage", "Детективы/Шпионские", 3);
            AddGenre("nonf_biography", "Документальные/Биографии и Мемуары", 3);
            AddGenre("nonf_military", "Документальные/Военные", 3);
            AddGenre("military_special", "Документальные/Военное дело", 3);
            AddGenre("travel_notes", "Документальные/Путевые заметки", 3);
            AddGenre("nonfiction", "Документальные/Документальные", 3);
            AddGenre("nonf_publicism", "Документальные/Публицистика", 3);
            AddGenre("auto_regulations", "Семья/Автомобили", 3);
            AddGenre("home_sport", "Семья/Спорт", 3);
            AddGenre("home_pets", "Семья/Домашние животные", 3);
            AddGenre("home", "Семья/Домоводство", 3);
            AddGenre("home_health", "Семья/Здоровье", 3);
            AddGenre("home_collecting", "Семья/Коллекционирование", 3);
            AddGenre("home_cooking", "Семья/Кулинария", 3);
            AddGenre("sci_pedagogy", "Семья/Педагогика", 3);
            AddGenre("home_entertain", "Семья/Развлечения", 3);
            AddGenre("home_garden", "Семья/Сад и огород", 3);
            AddGenre("home_diy", "Семья/Сделай сам", 3);
            AddGenre("family", "Семья/Отношения", 3);
            AddGenre("home_sex", "Семья/Секс", 3);
            AddGenre("home_crafts", "Семья/Хобби", 3);
            AddGenre("drama_antique", "Драматургия/Античная драма", 3);
            AddGenre("drama", "Драматургия/Драма", 3);
            AddGenre("dramaturgy", "Драматургия/Драматургия", 3);
            AddGenre("comedy", "Драматургия/Комедия", 3);
            AddGenre("vaudeville", "Драматургия/Мистерия, водевиль", 3);
            AddGenre("screenplays", "Драматургия/Сценарий", 3);
            AddGenre("tragedy", "Драматургия/Трагедия", 3);
            AddGenre("painting", "Искусство/Живопись", 3);
            AddGenre("design", "Искусство/Дизайн", 3);
            AddGenre("art_criticism", "Искусство/Искусствоведение", 3);
            AddGenre("cine", "Искусство/Кино", 3);
            AddGenre("nonf_criticism", "Искусство/Критика", 3);
            AddGenre("sci_culture", "Искусство/Культурология", 3);
            AddGenre("art_world_culture", "Искусство/Художественная", 3);
            AddGenre("music", "Искусство/Музыка", 3);
            AddGenre("notes", "Искусство/Партитуры", 3);
            AddGenre("architecture_book", "Искусство/Скульптура и архитектура", 3);
            AddGenre("theatre", "Искусство/Театр", 3);
            AddGenre("computers", "Компьютеры/Зарубежная", 3);
            AddGenre("comp_hard", "Компьютеры/Железо", 3);
            AddGenre("comp_www", "Компьютеры/ОС и Сети, интернет", 3);
            AddGenre("comp_db", "Компьютеры/Программирование", 3);
            AddGenre("tbg_computers", "Компьютеры/Учебные", 3);
            AddGenre("children", "Детская/Детская", 3);
            AddGenre("child_education", "Детская/Образовательная", 3);
            AddGenre("child_det", "Детская/Остросюжетная", 3);
            AddGenre("foreign_children", "Детская/Зарубежная", 3);
            AddGenre("prose_game", "Детская/Игры, упражнения", 3);
            AddGenre("child_classical", "Детская/Классическая", 3);
            AddGenre("child_prose", "Детская/Проза", 3);
            AddGenre("child_tale_rus", "Детская/Русские сказки", 3);
            AddGenre("child_tale", "Детская/Сказки народов мира", 3);
            AddGenre("child_verse", "Детская/Стихи", 3);
            AddGenre("child_sf", "Детская/Фантастика", 3);
            AddGenre("love_history", "Любовные/Исторические", 3);
            AddGenre("love_short", "Любовные/Короткие", 3);
            AddGenre("love_sf", "Любовные/Фэнтези", 3);
            AddGenre("love", "Любовные/Любовные", 3);
            AddGenre("love_detective", "Любовные/Остросюжетные", 3);
            AddGenre("love_hard", "Любовные/Порно", 3);
            AddGenre("love_contemporary", "Любовные/Современные", 3);
            AddGenre("love_erotica", "Любовные/Эротические", 3);
            AddGenre("sci_medicine_alternative", "Наука/Альтернативная медицина", 3);
            AddGenre("sci_theories", "Наука/Альтернативная", 3);
            AddGenre("sci_cosmos", "Наука/Астрономия", 3);
            AddGenre("sci_biology", "Наука/Биология", 3);
            AddGenre("sci_botany", "Наука/Ботаника", 3);
            AddGenre("sci_veterinary", "Наука/Ветеринария", 3);
            AddGenre("military_history", "Наука/Военная", 3);
            AddGenre("sci_oriental", "Наука/Востоковедение", 3);
            AddGenre("sci_geo", "Наука/География", 3);
            AddGenre("sci_state", "Наука/Государство", 3);
            AddGenre("sci_popular", "Наука/Зарубежная", 3);
            AddGenre("sci_zoo", "Наука/Зоология", 3);
            AddGenre("sci_history", "Наука/История", 3);
            AddGenre("sci_philology", "Наука/Литературоведение", 3);
            AddGenre("sci_math", "Наука/Математика", 3);
            AddGenre("sci_medicine", "Наука/Медицина", 3);
            AddGenre("science", "Наука/Научная литература", 3);
            AddGenre("sci_social_studies", "Наука/Обществознание", 3);
            AddGenre("sci_politics", "Наука/Политика", 3);
            AddGenre("sci_psychology", "Наука/Психология и психотерапия", 3);
            AddGenre("sci_phys", "Наука/Физика", 3);
            AddGenre("sci_philosophy", "Наука/Философия", 3);
            AddGenre("sci_chem", "Наука/Химия", 3);
            AddGenre("sci_ecology", "Наука/Экология", 3);
            AddGenre("sci_economy", "Наука/Экономика", 3);
            AddGenre("sci_juris", "Наука/Юриспруденция", 3);
            AddGenre("sci_linguistic", "Наука/Языкознание", 3);
            AddGenre("palindromes", "Поэзия/Экспериментальная", 3);
            AddGenre("poetry_for_classical", "Поэзия/Классическая зарубежная", 3);
            AddGenre("poetry_classical", "Поэзия/Классическая", 3);
            AddGenre("poetry_rus_classical", "Поэзия/Классическая русская", 3);
            AddGenre("lyrics", "Поэзия/Лирика", 3);
            AddGenre("song_poetry", "Поэзия/Песенная", 3);
            AddGenre("poetry", "Поэзия/Поэзия", 3);
            AddGenre("poetry_east", "Поэзия/Восточная", 3);
            AddGenre("poem", "Поэзия/Поэма", 3);
            AddGenre("poetry_for_modern", "Поэзия/Современная зарубежная", 3);
            AddGenre("poetry_modern", "Поэзия/Современная", 3);
            AddGenre("poetry_rus_modern", "Поэзия/Современная русская", 3);
            AddGenre("humor_verse", "Поэзия/Юмористическая", 3);
            AddGenre("adv_story", "Приключения/Авантюрные", 3);
            AddGenre("adv_indian", "Приключения/Вестерн", 3);
            AddGenre("adv_history", "Приключения/Исторические", 3);
            AddGenre("adv_maritime", "Приключения/Морские", 3);
            AddGenre("adventure", "Приключения/Приключения", 3);
            AddGenre("adv_modern", "Приключения/Современные", 3);
            AddGenre("child_adv", "Приключения/Для детей", 3);
            AddGenre("adv_animal", "Приключения/Природа и животные", 3);
            AddGenre("adv_geo", "Приключения/Путешествия и география", 3);
            AddGenre("tale_chivalry", "Приключения/Рыцарские", 3);
            AddGenre("aphorisms", "Проза/Афоризмы, цитаты", 3);
            AddGenre("gothic_novel", "Проза/Готическая", 3);
            AddGenre("foreign_prose", "Проза/Зарубежная", 3);
            AddGenre("prose_history", "Проза/Историческая проза", 3);
            AddGenre("prose_classic", "Проза/Классическая проза", 3);
            AddGenre("literature_18", "Проза/Классическая 18 век", 3);
            AddGenre("literature_19", "Проза/Классическая 19 век", 3);
            AddGenre("literature_20", "Проза/Классическая 20 век", 3);
            AddGenre("prose_counter", "Проза/Контркультура", 3);
            AddGenre("prose_magic", "Проза/Магическая", 3);
            AddGenre("story", "Проза/Малые формы", 3);
            AddGenre("prose", "Проза/Проза", 3);
            AddGenre("prose_military", "Проза/О войне", 3);
            AddGenre("great_story", "Проза/Роман", 3);
            AddGenre("prose_rus_classic", "Проза/Русская классическая", 3);
            AddGenre("prose_su_classics", "Проза/Советская классическая", 3);
            AddGenre("prose_contemporary", "Проза/Русская современная", 3);
            AddGenre("foreign_antique", "Проза/Средневековая", 3);
            AddGenre("prose_abs", "Проза/Фантасмагория", 3);
            AddGenre("prose_neformatny", "Проза/Экспериментальная", 3);
            AddGenre("epistolary_fiction", "Проза/Эпистолярная", 3);
            AddGenre("periodic", "Прочее/Журналы", 3);
            AddGenre("comics", "Прочее/Комиксы", 3);
            AddGenre("unfinished", "Прочее/Незавершенное", 3);
            AddGenre("other", "Прочее/Неотсортированное", 3);
            AddGenre("network_literature", "Прочее/Самиздат, сетевая литература", 3);
            AddGenre("fanfiction", "Прочее/Фанфик", 3);
            AddGenre("astrology", "Религия/Астрология", 3);
            AddGenre("religion_budda", "Религия/Буддизм", 3);
            AddGenre("religion_hinduism", "Религия/Индуизм", 3);
            AddGenre("religion_islam", "Религия/Ислам", 3);
            AddGenre("religion_judaism", "Религия/Иудаизм", 3);
            AddGenre("religion_catholicism", "Религия/Католицизм", 3);
            AddGenre("religion_orthodoxy", "Религия/Православие", 3);
            AddGenre("religion_protestantism", "Религия/Протестантизм", 3);
            AddGenre("sci_religion", "Религия/Религиоведение", 3);
            AddGenre("religion", "Религия/Литература", 3);
            AddGenre("religion_self", "Религия/Самосовершенствование", 3);
            AddGenre("religion_christianity", "Религия/Христианство", 3);
            AddGenre("religion_esoterics", "Религия/Эзотерика", 3);
            AddGenre("religion_paganism", "Религия/Язычество", 3);
            AddGenre("geo_guides", "Справочники/Путеводители", 3);
            AddGenre("ref_guide", "Справочники/Руководства", 3);
            AddGenre("ref_dict", "Справочники/Словари", 3);
            // Here "reference" and "ref_ref" share the label "Справочники/Справочники". The later
            // call for "reference" changes it to "Справочники/Прочее", so the two end up distinct.
            AddGenre("reference", "Справочники/Справочники", 3);
            AddGenre("ref_ref", "Справочники/Справочники", 3);
            AddGenre("ref_encyc", "Справочники/Энциклопедии", 3);
            // This label is replaced by "Классика/Прочее" in the last AddGenre block.
            AddGenre("antique", "Старинное/antique", 3);
            AddGenre("antique_ant", "Старинное/Античная", 3);
            AddGenre("antique_east", "Старинное/Древневосточная", 3);
            AddGenre("antique_russian", "Старинное/Древнерусская", 3);
            AddGenre("antique_european", "Старинное/Европейская", 3);
            AddGenre("auto_business", "Техника/Автодело", 3);
            AddGenre("military_weapon", "Техника/Военная", 3);
            AddGenre("equ_history", "Техника/История", 3);
            AddGenre("sci_metal", "Техника/Металлургия", 3);
            AddGenre("sci_radio", "Техника/Радиоэлектроника", 3);
            AddGenre("sci_build", "Техника/Строительство", 3);
            AddGenre("sci_tech", "Техника/Науки", 3);
            AddGenre("sci_transport", "Техника/Транспорт и авиация", 3);
            AddGenre("sci_textbook", "Учебники/Учебники", 3);
            AddGenre("tbg_higher", "Учебники/ВУЗы", 3);
            AddGenre("tbg_secondary", "Учебники/Среднего образования", 3);
            AddGenre("tbg_school", "Учебники/Школьные", 3);
            // Replaced later by "Фантастика/Историческая"; the name "Историческая фантастика" maps
            // here and gets that later label.
            AddGenre("sf_history", "Фантастика/Альтернативная", 3);
            AddGenre("sf_action", "Фантастика/Боевая", 3);
            AddGenre("sf_heroic", "Фантастика/Героическая", 3);
            AddGenre("sf_fantasy_city", "Фантастика/Городское", 3);
            AddGenre("sf_detective", "Фантастика/Детективная", 3);
            AddGenre("sf_cyberpunk", "Фантастика/Киберпанк", 3);
            AddGenre("sf_space", "Фантастика/Космическая", 3);
            AddGenre("sf_mystic", "Фантастика/Мистика", 3);
            AddGenre("fairy_fantasy", "Фантастика/Мифологическая", 3);
            AddGenre("sf", "Фантастика/Научная", 3);
            AddGenre("sf_postapocalyptic", "Фантастика/Постапокалипсис", 3);
            AddGenre("russian_fantasy", "Фантастика/Славянская", 3);
            AddGenre("modern_tale", "Фантастика/Сказка", 3);
            AddGenre("sf_social", "Фантастика/Психологическая", 3);
            AddGenre("sf_stimpank", "Фантастика/Стимпанк", 3);
            AddGenre("sf_technofantasy", "Фантастика/Технофэнтези", 3);
            AddGenre("sf_horror", "Фантастика/Ужасы", 3);
            AddGenre("sf_etc", "Фантастика/Фантастика", 3);
            AddGenre("sf_fantasy", "Фантастика/Фэнтези", 3);
            AddGenre("hronoopera", "Фантастика/Хроноопера", 3);
            AddGenre("sf_epic", "Фантастика/Эпическая", 3);
            AddGenre("sf_humor", "Фантастика/Юмористическая", 3);
            AddGenre("epic", "Фольклор/Былины, эпопея", 3);
            AddGenre("child_folklore", "Фольклор/Детский", 3);
            AddGenre("antique_myths", "Фольклор/Эпос", 3);
            AddGenre("folk_songs", "Фольклор/Народные песни", 3);
            AddGenre("folk_tale", "Фольклор/Народные сказки", 3);
            AddGenre("proverbs", "Фольклор/Пословицы, поговорки", 3);
            AddGenre("folklore", "Фольклор/Загадки", 3);
            AddGenre("limerick", "Фольклор/Частушки", 3);
            AddGenre("humor_anecdote", "Юмор/Анекдоты", 3);
            AddGenre("humor_satire", "Юмор/Сатира", 3);
            AddGenre("humor", "Юмор/Юмор", 3);
            AddGenre("humor_prose", "Юмор/Юмористическая проза", 3);
                        
            // These four tokens appear nowhere earlier, so the labels given here stand. The names
            // "Повести", "Рассказы", "Очерки" and "Эссе" near the end map onto them.
            AddGenre("sketch", "Малая форма/Очерки", 25);
            AddGenre("narrative", "Малая форма/Повести", 24);
            AddGenre("short_story", "Малая форма/Рассказы", 1);
            AddGenre("essays", "Малая форма/Эссе", 23);
            
            // Four tokens in this block overwrite first-block labels: "banking", "org_behavior",
            // "popular_business" and "economics". For example, "org_behavior" goes from
            // "Деловая/Маркетинг, PR" to "Бизнес/Корпоративная культура". "economics_ref" is not
            // repeated and stays "Деловая/Деловая".
            AddGenre("banking","Бизнес/Банковское дело",               445);
            AddGenre("accounting","Бизнес/Бухучет, налоги",             447);
            AddGenre("global_economy","Бизнес/ВЭД",                     448);
            AddGenre("paper_work","Бизнес/Делопроизводство",            456);
            AddGenre("foreign_business","Бизнес/Зарубежная",            6075);
            AddGenre("org_behavior","Бизнес/Корпоративная культура",   451);
            AddGenre("personal_finance","Бизнес/Личные финансы",        452);
            AddGenre("small_business","Бизнес/Малый бизнес",            455);
            AddGenre("marketing","Бизнес/Маркетинг",                    444);
            AddGenre("real_estate","Бизнес/Недвижимость",               453);
            AddGenre("popular_business","Бизнес/Популярно",             454);
            AddGenre("industries","Бизнес/Отраслевые",                  450);
            AddGenre("job_hunting","Бизнес/Карьера",                    442);
            AddGenre("management","Бизнес/Управление, персонал",        443);
            AddGenre("stock","Бизнес/Инвестиции",                       446);
            AddGenre("economics","Бизнес/Экономика",                    449);
            
            // Most of these repeat their first-block labels unchanged. Two labels change:
            // "sf_history" becomes "Фантастика/Историческая" and "sf_social" becomes
            // "Фантастика/Социальная". "foreign_sf" and "popadanec" are new here.
            AddGenre("sf_action", "Фантастика/Боевая", 373);
            AddGenre("sf_heroic", "Фантастика/Героическая", 375);
            AddGenre("sf_detective", "Фантастика/Детективная", 376);
            AddGenre("foreign_sf", "Фантастика/Зарубежная", 6155);
            AddGenre("sf_history", "Фантастика/Историческая", 339);
            AddGenre("sf_cyberpunk", "Фантастика/Киберпанк", 340);
            AddGenre("sf_space", "Фантастика/Космическая", 377);
            AddGenre("sf", "Фантастика/Научная", 351);
            AddGenre("popadanec", "Фантастика/Попаданцы", 6303);
            AddGenre("sf_social", "Фантастика/Социальная", 378);
            AddGenre("sf_humor", "Фантастика/Юмористическая", 379);            

            // Only "love_sf" changes, from "Любовные/Фэнтези" to "Любовные/Фантастические". "love"
            // and "love_hard" are not repeated and keep their first-block labels.
            AddGenre("foreign_love", "Любовные/Зарубежные", 6245);
            AddGenre("love_history", "Любовные/Исторические", 394);
            AddGenre("love_short", "Любовные/Короткие", 395);
            AddGenre("love_sf", "Любовные/Фантастические", 441);
            AddGenre("love_detective", "Любовные/Остросюжетные", 391);
            AddGenre("love_contemporary", "Любовные/Современные", 316);            
            AddGenre("love_erotica", "Любовные/Эротические", 396);
            
            // "adv_geo" becomes "Приключения/Путешествия" and "adventure" becomes
            // "Приключения/Прочее". "adv_western" is a token separate from the first block's
            // "adv_indian", which keeps "Приключения/Вестерн".
            AddGenre("adv_western", "Приключения/Вестерны", 190);
            AddGenre("foreign_adventure", "Приключения/Зарубежные", 6255);
            AddGenre("adv_history", "Приключения/Исторические", 344);
            AddGenre("adv_geo", "Приключения/Путешествия", 253);
            AddGenre("adv_maritime", "Приключения/Морские", 187);
            AddGenre("adventure", "Приключения/Прочее", 184);
                        
            // Re-registering these tokens changes their group from "Детская/" to "Детские/".
            // "child_adv" also moves here from "Приключения/Для детей". "child_tale_rus",
            // "child_classical" and "prose_game" are not repeated, so they stay under "Детская/",
            // and both group spellings remain in the table.
            AddGenre("child_prose", "Детские/Проза", 59);
            AddGenre("child_sf", "Детские/Фантастика", 380);
            AddGenre("child_det", "Детские/Детективы", 390);
            AddGenre("child_adv", "Детские/Приключения", 353);
            AddGenre("child_verse", "Детские/Стихи", 398);
            AddGenre("foreign_children", "Детские/Зарубежные", 6235);
            AddGenre("children", "Детские/Прочее", 45);
            AddGenre("child_tale", "Детские/Сказки", 181);
            AddGenre("child_education", "Детские/Учебные", 40);
            
            // Several tokens change group or wording here. "sci_tech" moves from "Техника/Науки"
            // to "Наука/Техника". "sci_culture" moves from "Искусство/Культурология" to
            // "Наука/Культурология". "science" becomes "Наука/Прочее" and "sci_juris" becomes
            // "Наука/Право". "geography_book", "foreign_edu", "foreign_language", "pedagogy_book"
            // and "sociology_book" are new.
            AddGenre("sci_biology", "Наука/Биология", 245);
            AddGenre("geography_book", "Наука/География", 6306);
            AddGenre("foreign_edu", "Наука/Зарубежная", 6185);
            AddGenre("foreign_language", "Наука/Иностранные языки", 6308);
            AddGenre("sci_history", "Наука/История", 330);
            AddGenre("sci_culture", "Наука/Культурология", 405);
            AddGenre("sci_math", "Наука/Математика", 331);
            AddGenre("sci_medicine", "Наука/Медицина", 116);
            AddGenre("pedagogy_book", "Наука/Педагогика", 6307);
            AddGenre("sci_politics", "Наука/Политика, политология", 407);
            AddGenre("science", "Наука/Прочее", 430);
            AddGenre("sociology_book", "Наука/Социология", 6305);
            AddGenre("sci_tech", "Наука/Техника", 271);
            AddGenre("sci_phys", "Наука/Физика", 334);
            AddGenre("sci_philosophy", "Наука/Философия", 211);
            AddGenre("sci_chem", "Наука/Химия", 325);
            AddGenre("sci_juris", "Наука/Право", 210);
            AddGenre("sci_linguistic", "Наука/Языкознание", 408);
            
            AddGenre("foreign_desc", "Справочники/Зарубежные", 6331);
            AddGenre("geo_guides", "Справочники/Путеводители", 2);
            AddGenre("ref_guide", "Справочники/Руководства", 244);
            AddGenre("ref_dict", "Справочники/Словари", 434);
            AddGenre("reference", "Справочники/Прочее", 290);
            AddGenre("ref_ref", "Справочники/Справочники", 278);
            AddGenre("ref_encyc", "Справочники/Энциклопедии", 282);
            
            // These four tokens leave the "Документальные/" group for "Публицистика/".
            // "nonf_military" and "travel_notes" are not repeated and stay under
            // "Документальные/".
            AddGenre("aphorism_quote", "Публицистика/Афоризмы и цитаты", 6312);
            AddGenre("nonf_biography", "Публицистика/Биографии и мемуары", 13);
            AddGenre("military_special", "Публицистика/Военная", 6310);
            AddGenre("nonfiction", "Публицистика/Документальная", 236);
            AddGenre("foreign_publicism", "Публицистика/Зарубежная", 6135);
            AddGenre("nonf_publicism", "Публицистика/Прочее", 413);
            
            // "religion" becomes "Религия/Прочее", and "religion_rel" and "foreign_religion" are
            // new. "religion_self" is not repeated here; the Семья block later moves it to that
            // group.
            AddGenre("foreign_religion", "Религия/Зарубежная", 6205);
            AddGenre("sci_religion", "Религия/Религиоведение", 406);
            AddGenre("religion_rel", "Религия/Тексты", 46);
            AddGenre("religion", "Религия/Прочее", 435);
            AddGenre("religion_esoterics", "Религия/Эзотерика", 304);
            
            // "humor_verse" moves from "Поэзия/Юмористическая" to "Юмор/Стихи", and "humor"
            // becomes "Юмор/Прочее".
            AddGenre("humor_anecdote", "Юмор/Анекдоты", 415);
            AddGenre("foreign_humor", "Юмор/Зарубежный", 6225);
            AddGenre("humor", "Юмор/Прочее", 262);
            AddGenre("humor_prose", "Юмор/Проза", 393);
            AddGenre("humor_verse", "Юмор/Стихи", 399);

			// No AddGenreMapping call targets any token in this block, so these labels are reached
			// only when the input is the exact token.
			AddGenre("elt_background_reference_mater", "English/Reference", 3242);
			AddGenre("elt_english_for_specific_purpo", "English/Specific", 3243);
			AddGenre("elt_learning_material_coursewo", "English/Coursework", 3249);
			AddGenre("english_language_teaching_elt", "English/Misc", 5925);

			// As with the block above, no mapping points here, so only exact tokens reach these
			// labels. "fantasy" and "romance" are tokens distinct from "sf_fantasy" and "love".
			AddGenre("adventure1335", "Fiction/Adventure", 3259);
			AddGenre("classic_fiction_pre_c_1945", "Fiction/Classic", 3260);
			AddGenre("crime_mystery", "Fiction/Crime and mystery", 3262);
			AddGenre("erotic_fiction", "Fiction/Erotic", 3276);
			AddGenre("fantasy", "Fiction/Fantasy", 3268);
			AddGenre("fiction_related_items_misc", "Fiction/Misc", 5935);
			AddGenre("fiction_related_items", "Fiction/Related items", 3266);
			AddGenre("fiction_special_features", "Fiction/Special", 3256);
			AddGenre("graphic_novels", "Fiction/Graphic novels", 3288);
			AddGenre("historical_fiction", "Fiction/Historical", 3277);
			AddGenre("horror_ghost_stories", "Fiction/Horror", 3257);
			AddGenre("modern_contemporary_fiction_po", "Fiction/Contemporary", 3263);
			AddGenre("myth_legend_told_as_fiction", "Fiction/Myth", 3290);
			AddGenre("religious_spiritual_fiction", "Fiction/Religious", 3265);
			AddGenre("romance", "Fiction/Romance", 3253);
			AddGenre("sagas", "Fiction/Sagas", 3250);
			AddGenre("science_fiction", "Fiction/Science fiction", 3264);
			AddGenre("thriller_suspense", "Fiction/Thrillers", 3272);

			// Also reached only by exact token. "economics1935" is a token separate from
			// "economics", so "Business/" and "Бизнес/" stay separate groups.
			AddGenre("business_management", "Business/Management", 4025);
			AddGenre("economics1935", "Business/Economics", 3925);
			AddGenre("economics_finance_business_man", "Business/Misc", 5975);
			AddGenre("finance_accounting", "Business/Accounting", 3856);
			AddGenre("industry_industrial_studies", "Business/Industrial", 4021);

			
			// "prose_history", "prose_military" and "prose_counter" move from "Проза/" to this
			// group. So the name "Историческая литература" ends at "Современная
			// проза/Историческая".
			AddGenre("prose_history", "Современная проза/Историческая", 312);
			AddGenre("prose_military", "Современная проза/О войне", 440);
			AddGenre("prose_counter", "Современная проза/Контркультура", 110);
			AddGenre("foreign_contemporary", "Современная проза/Зарубежная", 6286);
			AddGenre("russian_contemporary", "Современная проза/Русская", 6285);
			
			
			// "russian_fantasy" changes from "Фантастика/Славянская" to "Фэнтези/Русское".
			// "sf_horror" changes from "Фантастика/Ужасы" to "Фэнтези/Ужасы", which is where the
			// name "Ужасы и Мистика" lands.
			AddGenre("fantasy_fight", "Фэнтези/Боевое", 6332);
			AddGenre("city_fantasy", "Фэнтези/Городское", 6296);
			AddGenre("foreign_fantasy", "Фэнтези/Зарубежное", 6215);
			AddGenre("historical_fantasy", "Фэнтези/Историческое", 6298);
			AddGenre("vampire_book", "Фэнтези/Вампиры", 6295);
			AddGenre("magician_book", "Фэнтези/Волшебники", 6297);
			AddGenre("love_fantasy", "Фэнтези/Любовное", 6302);
			AddGenre("russian_fantasy", "Фэнтези/Русское", 6300);
			AddGenre("sf_horror", "Фэнтези/Ужасы", 161);
			AddGenre("dragon_fantasy", "Фэнтези/Драконы", 6301);
			AddGenre("humor_fantasy", "Фэнтези/Юмористическое", 6299);

			// "architecture_book" changes from "Искусство/Скульптура и архитектура" to
			// "Искусство/Архитектура". The first-block tokens "cine" and "theatre" stay separate
			// from the new "cinema_theatre".
			AddGenre("architecture_book", "Искусство/Архитектура", 6318);
			AddGenre("visual_arts", "Искусство/Фотография, изо", 6317);
			AddGenre("cinema_theatre", "Искусство/Кино, театр", 6316);
			AddGenre("nonf_criticism", "Искусство/Критика", 414);
			AddGenre("music_dancing", "Искусство/Музыка, балет", 6319);

			// All tokens here are new. Each must match its AddGenreMapping target character for
			// character, as "psy_alassic" and "psy_theraphy" do further down; otherwise the name
			// lookup would find a token with no label.
			AddGenre("psy_childs", "Психология/Детская", 6327);
			AddGenre("foreign_psychology", "Психология/Зарубежная", 6329);
			AddGenre("psy_alassic", "Психология/Классики", 6323);
			AddGenre("psy_personal", "Психология/Личностный рост", 6325);
			AddGenre("psy_generic", "Психология/Общая", 6321);
			AddGenre("psy_theraphy", "Психология/Психотерапия", 6324);
			AddGenre("psy_sex_and_family", "Психология/Секс и семья", 6326);
			AddGenre("psy_social", "Психология/Социальная", 6322);

			// Only "detective" changes, becoming "Детективы/Современные". "det_maniac", "det_su",
			// "det_crime", "det_action" and "thriller" are not repeated and keep their first-block
			// labels.
			AddGenre("foreign_detective", "Детективы/Зарубежные", 6265);
			AddGenre("det_irony", "Детективы/Иронические", 383);
			AddGenre("det_history", "Детективы/Исторические", 200);
			AddGenre("det_classic", "Детективы/Классические", 381);
			AddGenre("det_hard", "Детективы/Крутые", 388);
			AddGenre("det_political", "Детективы/Политические", 386);
			AddGenre("det_police", "Детективы/Полицейские", 202);
			AddGenre("detective", "Детективы/Современные", 201);
			AddGenre("det_espionage", "Детективы/Шпионские", 384);

			// "dramaturgy" moves from "Драматургия/Драматургия" to "Поэзия/Драматургия". "drama",
			// "comedy" and "tragedy" are not repeated and stay under "Драматургия/".
			AddGenre("dramaturgy", "Поэзия/Драматургия", 7);
			AddGenre("foreign_dramaturgy", "Поэзия/Зарубежная", 6085);
			AddGenre("foreign_poetry", "Поэзия/Зарубежные", 6115);
			AddGenre("poetry", "Поэзия/Поэзия", 193);

			// "comp_db" becomes "Компьютеры/Базы данных", "comp_www" becomes "Компьютеры/Интернет"
			// and "computers" becomes "Компьютеры/Прочее". "Компьютеры/Зарубежная" now belongs to
			// "foreign_comp", and "tbg_computers" keeps "Компьютеры/Учебные".
			AddGenre("comp_db", "Компьютеры/Базы данных", 433);
			AddGenre("foreign_comp", "Компьютеры/Зарубежная", 6330);
			AddGenre("comp_www", "Компьютеры/Интернет", 431);
			AddGenre("comp_hard", "Компьютеры/Железо", 75);
			AddGenre("computers", "Компьютеры/Прочее", 67);
			AddGenre("comp_osnet", "Компьютеры/ОС и Сети", 78);
			AddGenre("comp_programming", "Компьютеры/Программирование", 432);
			AddGenre("comp_soft", "Компьютеры/Программы", 80);

			// "adv_animal" moves to "Семья/Природа и животные" and "religion_self" to
			// "Семья/Самосовершенствование". Several labels change only in wording or capitals,
			// such as "Сад и огород" to "Сад и Огород". "sci_pedagogy" and the new
			// "upbringing_book" both end as "Семья/Педагогика".
			AddGenre("auto_regulations", "Семья/Автомобили", 6314);
			AddGenre("upbringing_book", "Семья/Педагогика", 6315);
			AddGenre("home", "Семья/Прочее", 372);
			AddGenre("home_pets", "Семья/Домашние Животные", 436);
			AddGenre("foreign_home", "Семья/Зарубежная литература", 6175);
			AddGenre("home_health", "Семья/Здоровье", 265);
			AddGenre("home_cooking", "Семья/Кулинария", 82);
			AddGenre("adv_animal", "Семья/Природа и животные", 37);
			AddGenre("home_entertain", "Семья/Развлечения", 438);
			AddGenre("home_garden", "Семья/Сад и Огород", 439);
			AddGenre("religion_self", "Семья/Самосовершенствование", 305);
			AddGenre("home_diy", "Семья/Сделай Сам", 154);
			AddGenre("home_sport", "Семья/Спорт, фитнес", 341);
			AddGenre("home_crafts", "Семья/Хобби, Ремесла", 437);
			AddGenre("home_sex", "Семья/Эротика, Секс", 227);

			// "periodic" moves from "Прочее/Журналы" to "Периодика/Журналы", and "newspapers" is
			// new.
			AddGenre("newspapers", "Периодика/Газеты", 460);
			AddGenre("periodic", "Периодика/Журналы", 458);

			// This is the last AddGenre block, so its labels are final. The "antique_*" tokens
			// move from "Старинное/" to "Классика/", and "antique_myths" moves from
			// "Фольклор/Эпос". "literature_18" to "literature_20" become "Классика/18 век" through
			// "Классика/20 век", and "foreign_prose" and "foreign_antique" leave "Проза/".
			AddGenre("antique_ant", "Классика/Античная", 400);
			AddGenre("antique_east", "Классика/Древневосточная", 403);
			AddGenre("antique_russian", "Классика/Древнерусская", 402);
			AddGenre("antique_european", "Классика/Европейская", 401);
			AddGenre("foreign_prose", "Классика/Зарубежная проза", 6125);
			AddGenre("foreign_antique", "Классика/Зарубежная старинная", 6145);
			AddGenre("prose_classic", "Классика/Проза", 194);
			AddGenre("literature_18", "Классика/18 век", 6289);
			AddGenre("literature_19", "Классика/19 век", 6288);
			AddGenre("literature_20", "Классика/20 век", 6287);
			AddGenre("antique_myths", "Классика/Мифы. Легенды. Эпос", 221);
			AddGenre("prose_rus_classic", "Классика/Русская", 198);
			AddGenre("prose_su_classics", "Классика/Советская", 199);
			AddGenre("antique", "Классика/Прочее", 404);
						
			// Names are stored simplified, so their casing and punctuation do not affect matching,
			// but each token must be spelled exactly as in AddGenre. For example, "Поиск работы,
			// карьера" is stored as "поискработыкарьера" and maps to "job_hunting", which resolves
			// to "Бизнес/Карьера".
			AddGenreMapping("Зарубежная деловая литература","foreign_business",6075);
AddGenreMapping("Маркетинг, PR, реклама","marketing",444);
AddGenreMapping("О бизнесе популярно","popular_business",454);
AddGenreMapping("Поиск работы, карьера","job_hunting",442);
AddGenreMapping("Управление, подбор персонала","management",443);
AddGenreMapping("Личные финансы","personal_finance",452);
AddGenreMapping("Корпоративная культура","org_behavior",451);
AddGenreMapping("Банковское дело","banking",445);
AddGenreMapping("ВЭД","global_economy",448);
AddGenreMapping("Делопроизводство","paper_work",456);
AddGenreMapping("Бухучет, налогообложение, аудит","accounting",447);
AddGenreMapping("Малый бизнес","small_business",455);
AddGenreMapping("Недвижимость","real_estate",453);
AddGenreMapping("Отраслевые издания","industries",450);
AddGenreMapping("Ценные бумаги, инвестиции","stock",446);
AddGenreMapping("Экономика","economics",449);

// Same name and token as the first mapping in the block above, so the write changes nothing. The
// same holds for the other foreign-literature names repeated in the genre groups below.
AddGenreMapping("Зарубежная деловая литература","foreign_business",6075);
// "foreign_action" and "foreign_other" are registered only as mapping targets here, and no
// AddGenre call above registers either token; GetUnifiedGenre passes such names on as given.
AddGenreMapping("Зарубежные боевики","foreign_action",6293);
AddGenreMapping("Зарубежные детские книги","foreign_children",6235);
AddGenreMapping("Современная зарубежная литература","foreign_contemporary",6286);
AddGenreMapping("Зарубежная фантастика","foreign_sf",6155);
AddGenreMapping("Зарубежное фэнтези","foreign_fantasy",6215);
AddGenreMapping("Зарубежные детективы","foreign_detective",6265);
AddGenreMapping("Зарубежные приключения","foreign_adventure",6255);
AddGenreMapping("Зарубежные любовные романы","foreign_love",6245);
AddGenreMapping("Зарубежная классика","foreign_prose",6125);
AddGenreMapping("Зарубежная старинная литература","foreign_antique",6145);
AddGenreMapping("Зарубежная публицистика","foreign_publicism",6135);
AddGenreMapping("Зарубежная эзотерическая и религиозная литература","foreign_religion",6205);
AddGenreMapping("Зарубежный юмор","foreign_humor",6225);
AddGenreMapping("Зарубежная драматургия","foreign_dramaturgy",6085);
AddGenreMapping("Зарубежные стихи","foreign_poetry",6115);
AddGenreMapping("Зарубежная психология","foreign_psychology",6329);
AddGenreMapping("Зарубежная прикладная и научно-популярная литература","foreign_home",6175);
AddGenreMapping("Зарубежная образовательная литература","foreign_edu",6185);
AddGenreMapping("Зарубежная справочная литература","foreign_desc",6331);
AddGenreMapping("Зарубежная компьютерная литература","foreign_comp",6330);
AddGenreMapping("Зарубежное: Прочее","foreign_other",6195);

// "Сказки" resolves to "Детские/Сказки" and "Учебная литература" to "Детские/Учебные", both
// through labels replaced in the Детские block.
AddGenreMapping("Сказки","child_tale",181);
AddGenreMapping("Зарубежные детские книги","foreign_children",6235);
AddGenreMapping("Детские приключения","child_adv",353);
AddGenreMapping("Детская проза","child_prose",59);
AddGenreMapping("Детские детективы","child_det",390);
AddGenreMapping("Учебная литература","child_education",40);
AddGenreMapping("Детская фантастика","child_sf",380);
AddGenreMapping("Детские стихи","child_verse",398);
AddGenreMapping("Книги для детей: прочее","children",45);

AddGenreMapping("Современная зарубежная литература","foreign_contemporary",6286);
AddGenreMapping("Современная русская литература","russian_contemporary",6285);
AddGenreMapping("Историческая литература","prose_history",312);
AddGenreMapping("Контркультура","prose_counter",110);
AddGenreMapping("Книги о войне","prose_military",440);

AddGenreMapping("Зарубежная фантастика","foreign_sf",6155);
AddGenreMapping("Научная фантастика","sf",351);
AddGenreMapping("Попаданцы","popadanec",6303);
AddGenreMapping("Юмористическая фантастика","sf_humor",379);
AddGenreMapping("Историческая фантастика","sf_history",339);
AddGenreMapping("Героическая фантастика","sf_heroic",375);
AddGenreMapping("Детективная фантастика","sf_detective",376);
AddGenreMapping("Космическая фантастика","sf_space",377);
AddGenreMapping("Социальная фантастика","sf_social",378);
AddGenreMapping("Киберпанк","sf_cyberpunk",340);
AddGenreMapping("Боевая фантастика","sf_action",373);

AddGenreMapping("Зарубежное фэнтези","foreign_fantasy",6215);
AddGenreMapping("Книги про вампиров","vampire_book",6295);
AddGenreMapping("Книги про волшебников","magician_book",6297);
// "sf_horror" was last registered in the Фэнтези block, so this name gives "Фэнтези/Ужасы" rather
// than the first-block "Фантастика/Ужасы".
AddGenreMapping("Ужасы и Мистика","sf_horror",161);
AddGenreMapping("Фэнтези про драконов","dragon_fantasy",6301);
AddGenreMapping("Юмористическое фэнтези","humor_fantasy",6299);
AddGenreMapping("Историческое фэнтези","historical_fantasy",6298);
AddGenreMapping("Городское фэнтези","city_fantasy",6296);
AddGenreMapping("Любовное фэнтези","love_fantasy",6302);
AddGenreMapping("Русское фэнтези","russian_fantasy",6300);
AddGenreMapping("Боевое фэнтези","fantasy_fight",6332);

AddGenreMapping("Зарубежные детективы","foreign_detective",6265);
AddGenreMapping("Классические детективы","det_classic",381);
AddGenreMapping("Иронические детективы","det_irony",383);
AddGenreMapping("Исторические детективы","det_history",200);
AddGenreMapping("Политические детективы","det_political",386);
AddGenreMapping("Полицейские детективы","det_police",202);
AddGenreMapping("Шпионские детективы","det_espionage",384);
AddGenreMapping("Крутой детектив","det_hard",388);
AddGenreMapping("Современные детективы","detective",201);

AddGenreMapping("Зарубежные приключения","foreign_adventure",6255);
AddGenreMapping("Исторические приключения","adv_history",344);
AddGenreMapping("Морские приключения","adv_maritime",187);
AddGenreMapping("Книги о Путешествиях","adv_geo",253);
AddGenreMapping("Вестерны","adv_western",190);
AddGenreMapping("Приключения: прочее","adventure",184);
// These three tokens are registered only in the first block, so they resolve to
// "Детективы/Триллеры", "Детективы/Криминальные" and "Детективы/Боевики".
AddGenreMapping("Триллеры","thriller",429);
AddGenreMapping("Криминальные боевики","det_crime",385);
// Repeats the "Боевая фантастика" mapping from the fantasy group with the same token, so the entry
// is unchanged.
AddGenreMapping("Боевая фантастика","sf_action",373);
AddGenreMapping("Боевики: Прочее","det_action",382);

AddGenreMapping("Зарубежные любовные романы","foreign_love",6245);
AddGenreMapping("Короткие любовные романы","love_short",395);
AddGenreMapping("Остросюжетные любовные романы","love_detective",391);
AddGenreMapping("Исторические любовные романы","love_history",394);
AddGenreMapping("Эротическая литература","love_erotica",396);
AddGenreMapping("Современные любовные романы","love_contemporary",316);
AddGenreMapping("Любовно-фантастические романы","love_sf",441);

// These resolve to the final Классика labels, for example "Литература 19 века" to "Классика/19
// век".
AddGenreMapping("Литература 18 века","literature_18",6289);
AddGenreMapping("Литература 19 века","literature_19",6288);
AddGenreMapping("Литература 20 века","literature_20",6287);
AddGenreMapping("Древнерусская литература","antique_russian",402);
AddGenreMapping("Русская классика","prose_rus_classic",198);
AddGenreMapping("Советская литература","prose_su_classics",199);
AddGenreMapping("Зарубежная классика","foreign_prose",6125);
AddGenreMapping("Древневосточная литература","antique_east",403);
AddGenreMapping("Европейская старинная литература","antique_european",401);
AddGenreMapping("Зарубежная старинная литература","foreign_antique",6145);
AddGenreMapping("Мифы. Легенды. Эпос","antique_myths",221);
AddGenreMapping("Античная литература","antique_ant",400);
AddGenreMapping("Старинная литература: прочее","antique",404);
AddGenreMapping("Классическая проза","prose_classic",194);

// Resolves to "Публицистика/Биографии и мемуары", because the Публицистика block replaced the
// first-block label for "nonf_biography".
AddGenreMapping("Биографии и Мемуары","nonf_biography",13);
AddGenreMapping("Зарубежная публицистика","foreign_publicism",6135);
AddGenreMapping("Афоризмы и цитаты","aphorism_quote",6312);
AddGenreMapping("Военное дело, спецслужбы","military_special",6310);
AddGenreMapping("Публицистика: прочее","nonf_publicism",413);
AddGenreMapping("Документальная литература","nonfiction",236);

AddGenreMapping("Зарубежная эзотерическая и религиозная литература","foreign_religion",6205);
AddGenreMapping("Эзотерика","religion_esoterics",304);
AddGenreMapping("Религиозные тексты","religion_rel",46);
AddGenreMapping("Религиоведение","sci_religion",406);
AddGenreMapping("Религия: прочее","religion",435);

AddGenreMapping("Анекдоты","humor_anecdote",415);
AddGenreMapping("Зарубежный юмор","foreign_humor",6225);
AddGenreMapping("Юмористическая проза","humor_prose",393);
AddGenreMapping("Юмористические стихи","humor_verse",399);
AddGenreMapping("Юмор: прочее","humor",262);

AddGenreMapping("Зарубежная драматургия","foreign_dramaturgy",6085);
AddGenreMapping("Драматургия","dramaturgy",7);
AddGenreMapping("Зарубежные стихи","foreign_poetry",6115);
AddGenreMapping("Поэзия","poetry",193);

AddGenreMapping("Зарубежная психология","foreign_psychology",6329);
AddGenreMapping("Личностный рост","psy_personal",6325);
AddGenreMapping("Секс и семейная психология","psy_sex_and_family",6326);
AddGenreMapping("Социальная психология","psy_social",6322);
AddGenreMapping("Общая психология","psy_generic",6321);
AddGenreMapping("Классики психологии","psy_alassic",6323);
AddGenreMapping("Детская психология","psy_childs",6327);
AddGenreMapping("Психотерапия и консультирование","psy_theraphy",6324);

AddGenreMapping("Зарубежная прикладная и научно-популярная литература","foreign_home",6175);
AddGenreMapping("Воспитание детей","upbringing_book",6315);
AddGenreMapping("Кулинария","home_cooking",82);
AddGenreMapping("Здоровье","home_health",265);
// Resolves through "religion_self" to "Семья/Самосовершенствование", not to the Религия group it
// first had.
AddGenreMapping("Самосовершенствование","religion_self",305);
AddGenreMapping("Эротика, Секс","home_sex",227);
AddGenreMapping("Развлечения","home_entertain",438);
AddGenreMapping("Спорт, фитнес","home_sport",341);
AddGenreMapping("Сад и Огород","home_garden",439);
AddGenreMapping("Хобби, Ремесла","home_crafts",437);
// Resolves through "adv_animal" to "Семья/Природа и животные", not to its first-block label under
// "Приключения/".
AddGenreMapping("Природа и животные","adv_animal",37);
AddGenreMapping("Автомобили и ПДД","auto_regulations",6314);
AddGenreMapping("Дом и Семья: прочее","home",372);
AddGenreMapping("Домашние Животные","home_pets",436);
AddGenreMapping("Сделай Сам","home_diy",154);

AddGenreMapping("Архитектура","architecture_book",6318);
AddGenreMapping("Изобразительное искусство, фотография","visual_arts",6317);
AddGenreMapping("Кинематограф, театр","cinema_theatre",6316);
AddGenreMapping("Критика","nonf_criticism",414);
AddGenreMapping("Музыка, балет","music_dancing",6319);

AddGenreMapping("Биология","sci_biology",245);
AddGenreMapping("Зарубежная образовательная литература","foreign_edu",6185);
AddGenreMapping("Медицина","sci_medicine",116);
// This name maps to "pedagogy_book" and so gives "Наука/Педагогика". The tokens "sci_pedagogy" and
// "upbringing_book" give "Семья/Педагогика" instead.
AddGenreMapping("Педагогика","pedagogy_book",6307);
AddGenreMapping("Социология","sociology_book",6305);
AddGenreMapping("История","sci_history",330);
AddGenreMapping("Культурология","sci_culture",405);
AddGenreMapping("Иностранные языки","foreign_language",6308);
// Resolves through "sci_juris" to "Наука/Право", the label from the Наука block.
AddGenreMapping("Юриспруденция, право","sci_juris",210);
AddGenreMapping("Языкознание","sci_linguistic",408);
AddGenreMapping("Политика, политология","sci_politics",407);
AddGenreMapping("Математика","sci_math",331);
AddGenreMapping("Техническая литература","sci_tech",271);
AddGenreMapping("Физика","sci_phys",334);
AddGenreMapping("Философия","sci_philosophy",211);
AddGenreMapping("Химия","sci_chem",325);
AddGenreMapping("География","geography_book",6306);
AddGenreMapping("Прочая образовательная литература","science",430);

AddGenreMapping("Путеводители","geo_guides",2);
AddGenreMapping("Словари","ref_dict",434);
AddGenreMapping("Руководства","ref_guide",244);
AddGenreMapping("Зарубежная справочная литература","foreign_desc",6331);
// "Справочники" resolves through "ref_ref" to "Справочники/Справочники". "Справочная литература:
// прочее" below resolves through "reference" to "Справочники/Прочее".
AddGenreMapping("Справочники","ref_ref",278);
AddGenreMapping("Энциклопедии","ref_encyc",282);
AddGenreMapping("Справочная литература: прочее","reference",290);

AddGenreMapping("Зарубежная компьютерная литература","foreign_comp",6330);
// Maps to "comp_programming". The first block had labelled "comp_db" as
// "Компьютеры/Программирование", but "comp_db" now means "Компьютеры/Базы данных".
AddGenreMapping("Программирование","comp_programming",432);
AddGenreMapping("Программы","comp_soft",80);
AddGenreMapping("Базы данных","comp_db",433);
AddGenreMapping("ОС и Сети","comp_osnet",78);
AddGenreMapping("Интернет","comp_www",431);
AddGenreMapping("Компьютерное Железо","comp_hard",75);
AddGenreMapping("Компьютеры: прочее","computers",67);

// These four names map to the Малая форма tokens, for example "Рассказы" to "Малая
// форма/Рассказы".
AddGenreMapping("Повести","narrative",24);
AddGenreMapping("Рассказы","short_story",1);
AddGenreMapping("Очерки","sketch",25);
AddGenreMapping("Эссе","essays",23);

// "Журналы" resolves through "periodic" to "Периодика/Журналы", the label set in the Периодика
// block.
AddGenreMapping("Газеты","newspapers",460);
AddGenreMapping("Журналы","periodic",458);
        }
    }
}
