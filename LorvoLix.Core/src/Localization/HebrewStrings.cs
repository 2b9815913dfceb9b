/*
 * Maps each English interface string, exactly as the code writes it, to its Hebrew text, with the
 * entries grouped into one private dictionary per feature area. Parts lists those dictionaries in
 * a fixed order. The public Table property hands out one ordinal-keyed dictionary that Build
 * assembles from them on first access through a Lazy; when two parts hold the same key, the first
 * part's value is kept. DuplicateKeys walks the same parts in the same order to report such
 * collisions. The tour and setup-narration key sets are exposed straight from their own parts
 * rather than through the merged table. Every lookup is ordinal, so case, punctuation,
 * placeholders and invisible marks in a key must match character for character.
 */
namespace LorvoLix.Core.Localization;

/// <summary>
/// Hebrew text for the interface.
/// <para>
/// Keys are the English strings as they already appear in the code. Format arguments stay in the
/// key in their original order and move in the Hebrew freely (for example
/// <c>"Page {0} of {1}"</c>): .NET substitutes by index, so the composed sentence reads naturally
/// in either language with no string surgery.
/// </para>
/// <para>
/// The table is split into one part per feature area. <see cref="Table"/> merges the parts at
/// first use, and <see cref="DuplicateKeys"/> lists any key that more than one part holds.
/// </para>
/// </summary>
public static class HebrewStrings
{
    /// <summary>All the parts, merged. Built on first use; the first part wins on a duplicate.</summary>
    public static IReadOnlyDictionary<string, string> Table => Merged.Value;

    /// <summary>Keys that appear in more than one part, sorted.</summary>
    public static IReadOnlyList<string> DuplicateKeys()
    {
        // Keys seen so far, across all parts. String equality in a HashSet is ordinal and
        // case-sensitive by default, which matches the StringComparer.Ordinal every part and the
        // merged table use. So "Sign in" and "Sign In", which both exist (one in Account, one in
        // Subscription), count as two different keys here, just as they do in Table.
        var seen = new HashSet<string>();
        // Holds one entry for every extra occurrence of a key, not one entry per key. A key held
        // by three parts is listed twice; a key held by one part is not listed. When no part
        // repeats another's key, the method returns an empty list rather than null.
        var duplicates = new List<string>();
        // Walks the parts in the same order Build uses, so the first part that holds a key is
        // exactly the one whose value Table keeps. Every later holder is the one that gets
        // reported.
        foreach (var part in Parts)
        {
            // Within one part a key can occur only once, because each part is a Dictionary.
            // Writing the same key twice in one initializer uses the indexer, which silently
            // replaces the earlier value without throwing. This method cannot see that case, since
            // only the last value survives in the part.
            foreach (var key in part.Keys)
            {
                // HashSet.Add returns false when the key is already present, so the first holder
                // is never recorded and every later holder is. Worked example: a key in both Menu
                // and Tour is added when Menu is read and fails when Tour is read, so it is listed
                // once. Table then keeps Menu's Hebrew, because Menu comes first in Parts.
                if (!seen.Add(key)) { duplicates.Add(key); }
            }
        }
        // Ordinal sorting compares UTF-16 code units, so the order does not depend on the
        // machine's culture and is the same on every run. Uppercase letters sort before lowercase
        // ones, for example "Sign In" before "Sign in". Symbols and punctuation fall wherever
        // their code points place them.
        duplicates.Sort(StringComparer.Ordinal);
        // The list is rebuilt on every call rather than cached the way Table is, so its result
        // always reflects the current contents of Parts.
        return duplicates;
    }

    /// <summary>
    /// The order of this array is the precedence order for duplicate keys: Menu beats every other
    /// part, and ShortcutsReminder loses to all of them. A new array is created each time the
    /// property is read. A dictionary field that is not listed here stays out of Table and
    /// DuplicateKeys. The fields are always assigned before this property is read from outside,
    /// because the type initializer runs every static field initializer before any public member's
    /// body runs.
    /// </summary>
    private static IEnumerable<IReadOnlyDictionary<string, string>> Parts => new[]
    {
        Menu, Reading, Settings, Basics, Account, Subscription, Setup, Modules, Updates,
        SystemWords, Errors, Library, Feedback, DesignKit, Voices, Toasts, Player, ReadingPane,
        MainWindow, SettingsLayout, PremiumNotices, Trial, Ai, Summary, Proofread, Dictation,
        DocumentViewer, Tour, SetupNarrationLines, Plans, ShortcutsReminder
    };

    /// <summary>
    /// Runs only through Merged, so it runs at most once per process. It folds all parts into one
    /// new dictionary and does not change the parts themselves.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Build()
    {
        // The merged table repeats the ordinal comparer, because a Dictionary built without one
        // falls back to the default string comparer. That would make lookups through Table
        // disagree with lookups in the parts for any comparer other than ordinal. No capacity is
        // given, so the dictionary grows as entries are added.
        var table = new Dictionary<string, string>(StringComparer.Ordinal);
        // Parts is enumerated in its declared order, and that order alone decides which value
        // survives a clash.
        foreach (var part in Parts)
        {
            // The order of entries inside one part does not affect the result, since a single part
            // never holds the same key twice.
            foreach (var entry in part)
            {
                // TryAdd returns false and leaves the stored value untouched when the key already
                // exists, which is what makes the first part win. Worked example: if "Read"
                // appeared in both Menu (first) and Library (fifth), Menu's Hebrew would be stored
                // and Library's entry skipped without error. Replacing TryAdd with the indexer
                // would flip this so the last part wins; replacing it with Add would throw on the
                // first duplicate.
                table.TryAdd(entry.Key, entry.Value);
            }
        }

        // The Dictionary is returned typed as IReadOnlyDictionary, so Table offers no Add or
        // indexer setter to callers.
        return table;
    }

    /// <summary>Every line the setup narration reads.</summary>
    public static IReadOnlyCollection<string> SetupNarrationKeys => SetupNarrationLines.Keys;

    /// <summary>Every line the tour speaks, so the engine can be told about them all up front.</summary>
    public static IReadOnlyCollection<string> TourKeys => Tour.Keys;

    /// <summary>The Account window and its sign-in messages.</summary>
    private static readonly Dictionary<string, string> Account = new(StringComparer.Ordinal)
    {
        ["Account"] = "חשבון",
        ["Email"] = "דוא״ל",
        ["Password"] = "סיסמה",
        ["Show password"] = "הצגת הסיסמה",
        ["Hide password"] = "הסתרת הסיסמה",
        ["Sign in"] = "התחברות",
        ["Sign out"] = "התנתקות",
        ["Create account"] = "פתיחת חשבון",
        ["Signing in…"] = "מתחבר…",
        ["Signed in as {0}"] = "מחובר כ‑{0}",
        ["Signed in"] = "מחובר",
        ["Not signed in"] = "לא מחובר",
        ["Standard voice"] = "הקול הרגיל",
        ["Premium voice"] = "קול פרימיום",
        ["Activate"] = "הפעלת המנוי",
        ["Change Plan…"] = "החלפת מסלול…",
        ["Activating…"] = "מפעיל…",
        ["Premium unlocked."] = "הפרימיום נפתח.",
        ["Subscription active until {0}"] = "המנוי פעיל עד {0}",
        ["Checking your subscription…"] = "בודק את המנוי…",
        ["Running low: {0}% of this month's reading left."] = "יתרת הקריאה אוזלת: נותרו {0}% מהקריאה של החודש הזה.",
        ["Remaining: {0}"] = "נותרו: {0}",
        ["Remaining: unknown"] = "נותרו: לא ידוע",
        ["Remaining: unknown. Your session expired. Sign out, then sign in again."] =
            "יתרת הקריאה אינה ידועה. תוקף ההתחברות פג. יש להתנתק ולהתחבר מחדש.",
        ["Pages and hours are estimated for the {0}."] = "מספר העמודים והשעות מוערך עבור {0}.",
        ["≈ {0} page"] = "≈ עמוד אחד",
        ["≈ {0} pages"] = "≈ {0} עמודים",
        ["≈ {0:0.0} listening-hours"] = "≈ {0:0.0} שעות האזנה",
        ["≈ {0:0.0} h"] = "≈ {0:0.0} ש׳",
        ["less than a minute of listening"] = "פחות מדקה של האזנה",
        ["≈ {0} minute of listening"] = "≈ דקה אחת של האזנה",
        ["≈ {0} minutes of listening"] = "≈ {0} דקות של האזנה",
        ["≈ {0} min"] = "≈ {0} דק׳",
        ["< 1 min"] = "< דקה",
        ["Plan: {0}"] = "מסלול: {0}",
        ["Basic"] = "בסיס",
        ["Plus"] = "פלוס",
        ["Extended"] = "מורחב",
        ["To keep reading, choose a plan. When you come back to the app, it checks by itself."] =
            "כדי להמשיך לקרוא, בחרו מסלול. כשתחזרו לתוכנה, היא תבדוק לבד.",
        ["{0}. Included in the {1} plan and above."] = "{0}. כלול במסלול {1} ומעלה.",
        ["{0}. This needs an active LorvoLix subscription."] = "{0}. נדרש מנוי פעיל ל‑LorvoLix.",
        ["The cloud voices"] = "קולות הענן",
        ["Translation"] = "תרגום",
        ["Premium text recognition"] = "זיהוי טקסט פרימיום",
        ["The automatic offline fallback"] = "המעבר האוטומטי לקול שבמכשיר ללא אינטרנט",
        ["Automatic nikud"] = "ניקוד אוטומטי",
        ["Opening documents (PDF, EPUB, DOCX)"] = "פתיחת מסמכים (PDF, EPUB, DOCX)",
        ["Saving a reading as audio"] = "שמירת הקראה כקובץ שמע",
        ["Manage subscription"] = "ניהול המנוי",
        ["Sign in to use the premium voices and premium OCR."] = "יש להתחבר כדי להשתמש בקולות הפרימיום ובזיהוי הפרימיום.",
        ["Incorrect email or password."] = "הדוא״ל או הסיסמה שגויים.",
        ["No active subscription on this account."] = "אין מנוי פעיל בחשבון הזה.",
        ["Couldn't reach the server. Check your connection and try again."] = "לא ניתן היה להגיע לשרת. יש לבדוק את החיבור ולנסות שוב.",
        ["Check your email to confirm the account, then sign in."] = "יש לאשר את החשבון בהודעת הדוא״ל שנשלחה, ואז להתחבר.",
        ["That email already has an account. Sign in instead."] = "לכתובת הזו כבר יש חשבון. יש להתחבר במקום זאת.",
        ["Choose a longer password, at least six characters."] = "יש לבחור סיסמה ארוכה יותר, לפחות שישה תווים.",
        ["Something went wrong. Please try again."] = "משהו השתבש. יש לנסות שוב.",
        ["Sign in with Google"] = "התחברות עם Google",
        ["or"] = "או",
        ["Finish signing in with Google in your browser. This window updates by itself."] = "יש להשלים את ההתחברות עם Google בדפדפן. החלון הזה יתעדכן מעצמו.",
        ["Couldn't set up Google sign-in on this PC. Sign in with your email and password instead."] = "לא ניתן היה להגדיר התחברות עם Google במחשב הזה. יש להתחבר עם דוא״ל וסיסמה במקום זאת.",
        ["Couldn't open your browser. Sign in with your email and password instead."] = "לא ניתן היה לפתוח את הדפדפן. יש להתחבר עם דוא״ל וסיסמה במקום זאת.",
        ["Google sign-in didn't complete. Please try again."] = "ההתחברות עם Google לא הושלמה. יש לנסות שוב.",
        ["Google sign-in didn't complete: {0}"] = "ההתחברות עם Google לא הושלמה: {0}",
        ["Signed in with Google."] = "ההתחברות עם Google הצליחה.",
        ["Signed in as {0}."] = "מחובר בתור {0}.",
        ["Forgot password?"] = "שכחתי סיסמה",
        ["Follow the steps in your browser to reset your password, then sign in here with the new one."] = "פעלו לפי השלבים בדפדפן כדי לאפס את הסיסמה, ואז התחברו כאן עם הסיסמה החדשה.",
        ["Couldn't open your browser. The password reset page is at {0}"] = "לא ניתן היה לפתוח את הדפדפן. עמוד איפוס הסיסמה נמצא בכתובת {0}",
        ["Opens in your browser."] = "נפתח בדפדפן.",
        ["You're already signed in. To use a different account, sign out first, then sign in again."] =
            "אתם כבר מחוברים. כדי להשתמש בחשבון אחר, התנתקו קודם ואז התחברו שוב.",
        ["This Google sign-in wasn't started in LorvoLix, or it took too long. Please try again."] =
            "ההתחברות הזו עם Google לא התחילה ב‑LorvoLix, או שנמשכה יותר מדי זמן. נסו שוב.",
        ["Your LorvoLix sign-in has expired. Please sign in again in Settings ▸ Account."] =
            "תוקף ההתחברות ל‑LorvoLix פג. התחברו שוב בהגדרות ◂ חשבון.",
        ["You're Signed Out"] = "התנתקתם מהחשבון",
        ["LorvoLix is signed out on this computer, so the cloud voices are off until you sign in again. Your subscription is not affected."] =
            "המחשב הזה מנותק מהחשבון שלכם ב‑LorvoLix, ולכן הקולות בענן כבויים עד שתתחברו שוב. המנוי שלכם לא נפגע.",
        ["Sign In…"] = "התחברות…",
        ["You are signed out, so the cloud voices are off. Sign in again to read with them."] =
            "התנתקתם מהחשבון, ולכן הקולות בענן כבויים. התחברו שוב כדי לקרוא איתם.",
        ["Your sign-in has expired. Please sign in again."] = "תוקף ההתחברות פג. התחברו שוב.",
    };

    /// <summary>
    /// The consent prompt before text is sent to the AI service, its Settings switch, and the AI
    /// cards' read-aloud and copy buttons.
    /// </summary>
    private static readonly Dictionary<string, string> Ai = new(StringComparer.Ordinal)
    {
        ["Send the selected text to an AI service?"] = "לשלוח את הטקסט המסומן לשירות בינה מלאכותית?",
        ["To summarize, proofread or tidy up dictation, LorvoLix sends that text through our servers to Claude, Anthropic's AI service, which writes the answer. Only that text is sent, and only when you ask. Don't use these actions on text you must keep private. You can read more in Settings ▸ About & privacy."] =
            "כדי לסכם, להגיה או לסדר טקסט שהוכתב, LorvoLix שולחת את הטקסט הזה דרך השרתים שלנו אל Claude, שירות הבינה המלאכותית של Anthropic, שכותב את התשובה. נשלח רק הטקסט הזה, ורק כשמבקשים. לא כדאי להשתמש בפעולות האלה על טקסט שחייב להישאר פרטי. אפשר לקרוא עוד בהגדרות ▸ אודות ופרטיות.",
        ["I agree, continue"] = "אישור והמשך",
        ["Not now"] = "לא עכשיו",
        ["Allow Summarize, Proofread and Dictation to send text"] = "לאפשר לסיכום, להגהה ולהכתבה לשלוח טקסט",
        ["When off, they ask before sending anything."] = "כשהמתג כבוי, הם שואלים לפני שנשלח משהו.",
        ["Sends the selected text to an AI service online."] = "שולח את הטקסט המסומן לשירות בינה מלאכותית ברשת.",
        ["Too many requests. Try again in a minute."] = "יותר מדי בקשות. נסה שוב בעוד דקה.",
        ["Read aloud"] = "הקראה",
        ["Copy"] = "העתקה",
        ["Copied."] = "הועתק.",
    };

    /// <summary>
    /// The smallest part: a section title and the label of a reading sample. It sits fourth in
    /// Parts, after Menu, Reading and Settings, so any of its keys that those parts also held would
    /// be overridden by theirs.
    /// </summary>
    private static readonly Dictionary<string, string> Basics = new(StringComparer.Ordinal)
    {
        ["Basics"] = "בסיסי",
        ["Reading sample"] = "דוגמת קריאה",
    };

    /// <summary>
    /// Lazy constructed from a delegate alone uses LazyThreadSafetyMode.ExecutionAndPublication, so
    /// concurrent first reads of Table run Build once and all receive the same dictionary. If Build
    /// threw, that exception would be cached and rethrown on every later read. This field sits
    /// among the parts, but its position is harmless because Build runs only when Value is first
    /// read, after every static initializer has finished. A plain `= Build()` here would run during
    /// initialization and find the parts declared below it still null.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> Merged = new(Build);

    /// <summary>
    /// Labels and screen-reader names for shared controls: speed steps, engine badges, preview
    /// buttons, status prefixes and the window caption buttons. "{0} times" becomes "פי {0}", so
    /// the number moves before the word in the Hebrew. string.Format places argument 0 wherever {0}
    /// appears, so formatting with 1.5 yields the multiplier after "פי". "Preview {0}" and
    /// "Warning: {0}" keep one placeholder each, and the Hebrew must keep that same index or the
    /// argument is dropped.
    /// </summary>
    private static readonly Dictionary<string, string> DesignKit = new(StringComparer.Ordinal)
    {
        ["Normal speed"] = "מהירות רגילה",
        ["{0} times"] = "פי {0}",
        ["Speed"] = "מהירות",
        ["Slower"] = "לאט יותר",
        ["Faster"] = "מהר יותר",
        ["Speed presets"] = "מהירויות מוכנות",
        ["{0} left at this speed"] = "נותרו {0} במהירות הזו",
        ["On device"] = "במכשיר",
        ["Cloud"] = "ענן",
        ["Premium"] = "פרימיום",
        ["Preview {0}"] = "השמעת דוגמה של {0}",
        ["Stop preview"] = "עצירת הדוגמה",
        ["toggle switch"] = "מתג",
        ["Warning: {0}"] = "אזהרה: {0}",
        ["Error: {0}"] = "שגיאה: {0}",
        ["Minimize"] = "מזעור",
        ["Maximize"] = "הגדלה",
        ["Restore Down"] = "שחזור",
    };

    /// <summary>
    /// Dictation: the hold-to-talk hint, microphone permission and hardware errors, the one-time
    /// choice about having dictated text tidied by the AI service, and the progress and result
    /// lines. None of these keys carries a placeholder, so each value is shown exactly as stored.
    /// "Dictation" is both the label here and part of the Ai consent text, but only this part holds
    /// it as a standalone key.
    /// </summary>
    private static readonly Dictionary<string, string> Dictation = new(StringComparer.Ordinal)
    {
        ["Dictate (hold and speak)"] = "הכתבה (להחזיק ולדבר)",
        ["Hold, speak, release: the text is typed where the cursor is."] = "מחזיקים, מדברים ומשחררים: הטקסט נכתב במקום שבו נמצא הסמן.",
        ["Dictation needs the microphone. Allow LorvoLix in Settings ▸ Privacy & security ▸ Microphone."] = "להכתבה צריך מיקרופון. אפשר לאשר את LorvoLix בהגדרות ▸ פרטיות ואבטחה ▸ מיקרופון.",
        ["The microphone could not start."] = "לא הצלחנו להפעיל את המיקרופון.",
        ["No microphone is connected. Connect one and try again."] = "אין מיקרופון מחובר. צריך לחבר מיקרופון ולנסות שוב.",
        ["Tidy up dictated text with AI?"] = "לסדר את הטקסט המוכתב בעזרת בינה מלאכותית?",
        ["Yes, tidy it up"] = "כן, לסדר",
        ["No, type exactly what I say"] = "לא, לכתוב בדיוק את מה שנאמר",
        ["Thanks. Now hold the key and speak."] = "תודה. עכשיו מחזיקים את המקש ומדברים.",
        ["Dictation will type exactly what you say. You can change this in Settings."] = "ההכתבה תכתוב בדיוק את מה שנאמר. אפשר לשנות את זה בהגדרות.",
        ["Listening…"] = "מקשיב…",
        ["Release the key when you finish."] = "כשמסיימים, משחררים את המקש.",
        ["Writing…"] = "כותב…",
        ["Dictation stopped"] = "ההכתבה נעצרה",
        ["Dictation"] = "הכתבה",
        ["Tidying up the text…"] = "מסדר את הטקסט…",
        ["Typed."] = "נכתב.",
        ["Hold the key while you speak."] = "צריך להחזיק את המקש בזמן הדיבור.",
        ["No speech was heard."] = "לא נשמע דיבור.",
        ["No sound came from the microphone. Check that a microphone is connected and turned on."] = "לא הגיע שום קול מהמיקרופון. צריך לבדוק שמיקרופון מחובר ופועל.",
        ["Dictation failed. Try again."] = "ההכתבה נכשלה. אפשר לנסות שוב.",
        ["Could not type here. The text was copied instead."] = "לא הצלחנו לכתוב כאן. הטקסט הועתק במקום זה.",
        ["Dictation is not installed correctly. Reinstall LorvoLix."] = "ההכתבה לא הותקנה כמו שצריך. כדאי להתקין את LorvoLix מחדש.",
    };

    /// <summary>
    /// The document viewer: navigation, zoom, the resume prompt and page-recognition messages.
    /// "Page {0} of {1}" formatted with 3 and 10 gives the Hebrew with 3 in the first slot and 10
    /// in the second. Fragments such as "on page {0}", "in chapter {0}" and "in part {0} of {1}"
    /// are separate keys, each looked up on its own. Keys use typographic quotes such as “{0}”, and
    /// an ordinal lookup does not match them against straight quotes.
    /// </summary>
    private static readonly Dictionary<string, string> DocumentViewer = new(StringComparer.Ordinal)
    {
        ["Contents"] = "תוכן עניינים",
        ["Read Aloud"] = "הקראה",
        ["Previous Page"] = "העמוד הקודם",
        ["Next Page"] = "העמוד הבא",
        ["Page"] = "עמוד",
        ["Smaller"] = "הקטנה",
        ["Bigger"] = "הגדלה",
        ["Page {0} of {1}"] = "עמוד {0} מתוך {1}",
        ["Part {0} of {1}"] = "חלק {0} מתוך {1}",
        ["Continue where you left off?"] = "להמשיך מאיפה שעצרת?",
        ["You stopped reading “{0}” {1}."] = "הפסקת לקרוא את „{0}” {1}.",
        ["Continue Where I Left Off"] = "להמשיך מאיפה שעצרתי",
        ["From the Beginning"] = "מההתחלה",
        ["on page {0}"] = "בעמוד {0}",
        ["in chapter {0}"] = "בפרק {0}",
        ["in part {0} of {1}"] = "בחלק {0} מתוך {1}",
        ["Recognizing the page…"] = "מזהה את הטקסט בעמוד…",
        ["Couldn't recognize the text on a page, so it was skipped. {0}"] =
            "לא הצלחתי לזהות את הטקסט באחד העמודים, ולכן דילגתי עליו. {0}",
        ["Couldn't recognize this page in time. Press Read Aloud to try again, or go to the next page."] =
            "לא הצלחתי לזהות את העמוד בזמן. לחיצה על „הקראה” תנסה שוב, ואפשר גם לעבור לעמוד הבא.",
        ["“{0}” opened in its own app. To hear it, select the text and use Read Selected Text, or use Read Region on the page."] =
            "„{0}” נפתח בתוכנה שלו. כדי לשמוע אותו, סמנו את הטקסט והשתמשו בהקראת טקסט מסומן, או בהקראת אזור על הדף.",
    };

    private static readonly Dictionary<string, string> Errors = new(StringComparer.Ordinal)
    {
        ["Couldn't Read the Screen"] = "לא ניתן לקרוא את המסך",
        ["The selected region was empty."] = "האזור שנבחר היה ריק.",
        ["The requested capture region does not overlap the target display."] = "אזור הצילום שנבחר אינו נמצא על המסך שנבחר.",
        ["Nothing to capture: the resolved pixel region is empty."] = "אין מה לצלם: האזור שחושב ריק.",
        ["The voice service returned no audio."] = "שירות הקול לא החזיר שמע.",
        ["The voice service timed out. Check your connection and try again."] = "שירות הקול לא הגיב בזמן. יש לבדוק את החיבור לאינטרנט ולנסות שוב.",
        ["The basic voice returned no audio."] = "הקול הבסיסי לא החזיר שמע.",
        ["You are signed out, so the premium voice can't read. Sign in again in Settings ▸ Account."] =
            "אינך מחובר לחשבון, ולכן קול הפרימיום לא יכול להקריא. התחברו שוב בהגדרות ◂ חשבון.",
        ["Your reading credit ran out, so the premium voice can't read. You can top up in Settings ▸ Account."] =
            "יתרת הקריאה נגמרה, ולכן קול הפרימיום לא יכול להקריא. אפשר לחדש את יתרת הקריאה בהגדרות ◂ חשבון.",
        ["There is no internet connection, and the voice needs one. Check your connection and try again."] =
            "אין חיבור לאינטרנט, והקול זקוק לחיבור. יש לבדוק את החיבור לאינטרנט ולנסות שוב.",
        ["Your plan doesn't include this voice. Choose another voice in Settings."] =
            "המנוי שלך אינו כולל את הקול הזה. אפשר לבחור קול אחר בהגדרות.",
        ["The online voice is unavailable right now. Try again in a few minutes."] = "הקול המקוון אינו זמין כרגע. נסו שוב בעוד כמה דקות.",
        ["The audio from the voice service couldn't be played. Try again."] = "לא ניתן היה להשמיע את השמע משירות הקול. נסו שוב.",
        ["The audio from the basic voice couldn't be played. Try again."] = "לא ניתן היה להשמיע את השמע של הקול הבסיסי. נסו שוב.",
        ["Speech synthesis failed to start: {0}"] = "הפקת הדיבור לא התחילה: {0}",
        ["Speech synthesis failed: {0}"] = "הפקת הדיבור נכשלה: {0}",
        ["Couldn't open Settings: {0}"] = "לא ניתן לפתוח את ההגדרות: {0}",
        ["LorvoLix couldn't start and will close now. Please open it again. If this keeps happening, reinstall LorvoLix."] =
            "\u200FLorvoLix לא הצליח להיפתח ולכן ייסגר עכשיו. פתחו אותו שוב, ואם זה חוזר על עצמו, התקינו את LorvoLix מחדש.",
    };

    /// <summary>
    /// The feedback form's labels, validation and rate-limit messages. The key "\n\nSent from … {0}
    /// · {1}" begins with two newlines, and a lookup must include them exactly, since ordinal
    /// comparison treats them as ordinary characters. Its Hebrew keeps both newlines and both
    /// placeholders in the same order. The 10 in "Write at least 10 characters" is literal text,
    /// not a format item, so a different minimum length would need a new key.
    /// </summary>
    private static readonly Dictionary<string, string> Feedback = new(StringComparer.Ordinal)
    {
        ["Feedback"] = "משוב",
        ["Report a bug or suggest a feature. It goes straight to our support inbox."] =
            "דיווח על באג או הצעה לשיפור. ההודעה נשלחת ישירות לתמיכה שלנו.",
        ["Type"] = "סוג",
        ["Message"] = "הודעה",
        ["Send"] = "שליחה",
        ["Sending…"] = "שליחה…",
        ["Bug report from LorvoLix"] = "דיווח על באג מ‑LorvoLix",
        ["Feature idea for LorvoLix"] = "הצעה לשיפור עבור LorvoLix",
        ["Message from LorvoLix"] = "הודעה מ‑LorvoLix",
        ["LorvoLix user"] = "משתמש LorvoLix",
        ["\n\nSent from LorvoLix {0} · {1}"] = "\n\nנשלח מתוך LorvoLix {0} · {1}",
        ["Your app version and Windows version are sent automatically, to help track down bugs."] =
            "גרסת האפליקציה ומערכת ההפעלה נשלחות אוטומטית, כדי לעזור לאתר באגים.",
        ["If we build your idea, we may thank you with a free month."] =
            "אם נממש את הרעיון שלכם, ייתכן שנודה לכם בחודש חינם.",
        ["Enter a valid email address."] = "יש להזין כתובת דוא״ל תקינה.",
        ["Write at least 10 characters before sending."] = "יש לכתוב לפחות 10 תווים לפני השליחה.",
        ["Thanks, sent."] = "תודה, נשלח.",
        ["Too many messages sent from here. Please try again in a minute."] =
            "נשלחו יותר מדי הודעות מכאן. נא לנסות שוב בעוד דקה.",
    };

    private static readonly Dictionary<string, string> Library = new(StringComparer.Ordinal)
    {
        ["Library…"] = "ספרייה…",
        ["Add “{0}” to Library"] = "הוספת „{0}” לספרייה",
        ["Remove “{0}” from Library"] = "הסרת „{0}” מהספרייה",
        ["Shift-click to add it to the Library"] = "\u200FShift+לחיצה להוספה לספרייה",
        ["Shift-click to remove it from the Library"] = "\u200FShift+לחיצה להסרה מהספרייה",
        ["In Library"] = "בספרייה",
        ["Library"] = "ספרייה",
        ["Convert File to Audiobook"] = "המרת קובץ לאודיו-בוק",
        ["Nothing here yet. Hold Shift while choosing a document in Recent Documents to add it to the Library, or convert a file to an audiobook with the button above. Either one will show up here."] =
            "עדיין אין כאן כלום. החזיקו \u200FShift בזמן בחירת מסמך ב„מסמכים אחרונים” כדי להוסיף אותו לספרייה, או המירו קובץ לאודיו-בוק בכפתור שלמעלה. כל אחת מהפעולות תופיע כאן.",
        ["File not found"] = "הקובץ לא נמצא",
        ["Finished"] = "הסתיים",
        ["Audiobook"] = "אודיו-בוק",
        ["Converting… {0}%"] = "ממיר… {0}%",
        ["Delete Audiobook"] = "מחיקת אודיו-בוק",
        ["Delete the audiobook for “{0}”?"] = "למחוק את האודיו-בוק של „{0}”?",
        ["This deletes the converted audio file from disk. The document itself, and its place in the Library if it's starred, isn't affected. It can't be undone."] =
            "פעולה זו מוחקת את קובץ השמע שהומר מהדיסק. המסמך עצמו והמקום שלו בספרייה, אם הוא מסומן בכוכב, לא נפגעים. לא ניתן לבטל את הפעולה.",
        ["Your Library's books stay on the shelf with their audiobooks. This only clears the place you had reached in them."] =
            "הספרים בספרייה שלך נשארים על המדף, יחד עם האודיו-בוקים שלהם. הפעולה רק מנקה את המקום שהגעתם אליו בהם.",
        ["Your Library's books stay on the shelf with their audiobooks. They only forget where you were."] =
            "הספרים בספרייה שלך נשארים על המדף, יחד עם האודיו-בוקים שלהם. הם רק שוכחים איפה הייתם.",
        ["Which voice should read it?"] = "איזה קול יקריא את זה?",
        ["Convert with the premium voice"] = "המרה עם קול הפרימיום",
        ["“{0}” has no readable text."] = "ל„{0}” אין טקסט קריא.",
        ["Saved audiobook “{0}”"] = "האודיו-בוק „{0}” נשמר",
        ["An audio export is already in progress."] = "ייצוא שמע כבר מתבצע.",
        ["Couldn't Save Audio"] = "לא ניתן לשמור את השמע",
        ["LorvoLix Reading"] = "הקראה של LorvoLix",
        ["Chapter {0} of {1}"] = "פרק {0} מתוך {1}",
        ["Previous chapter"] = "הפרק הקודם",
        ["Next chapter"] = "הפרק הבא",
        ["Convert a file to audiobook"] = "המרת קובץ לאודיו‑בוק",
        ["All"] = "הכול",
        ["Starred"] = "מסומנים בכוכב",
        ["One book"] = "ספר אחד",
        ["{0} books"] = "{0} ספרים",
        ["Most recent first"] = "האחרונים קודם",
        ["Show"] = "הצגה",
        ["No starred books"] = "אין ספרים מסומנים בכוכב",
        ["Star a book to keep it here."] = "סמנו ספר בכוכב כדי לשמור אותו כאן.",
        ["Show All"] = "הצגת הכול",
        ["Your library is empty"] = "הספרייה שלכם ריקה",
        ["Star a document in Recent Documents (hold Shift), or convert a PDF, EPUB or Word file to an audiobook. You can also drop one here."] =
            "סמנו מסמך בכוכב ב„מסמכים אחרונים” (החזיקו \u200FShift), או המירו קובץ PDF, EPUB או Word לאודיו‑בוק. אפשר גם לגרור קובץ לכאן.",
        ["Drop to convert to an audiobook"] = "שחררו כדי להמיר לאודיו‑בוק",
        ["{0}% listened"] = "{0}% הושמעו",
        ["Open"] = "פתיחה",
        ["Star"] = "סימון בכוכב",
        ["Remove Star"] = "הסרת הכוכב",
        ["“{0}” couldn't be deleted. It may be open in another program. Close it there and try again."] =
            "לא ניתן למחוק את „{0}”. ייתכן שהוא פתוח בתוכנה אחרת. סגרו אותו שם ונסו שוב.",
        ["The audiobook file for “{0}” is missing. Try converting it again."] =
            "קובץ האודיו‑בוק של „{0}” חסר. נסו להמיר אותו שוב.",
        ["Chapters"] = "פרקים",
        ["Chapter {0}"] = "פרק {0}",
        ["Couldn't open this audiobook."] = "לא ניתן לפתוח את האודיו‑בוק הזה.",
        ["Back {0} seconds"] = "{0} שניות אחורה",
        ["Forward {0} seconds"] = "{0} שניות קדימה",
        ["Play audiobook"] = "השמעת האודיו‑בוק",
        ["Pause audiobook"] = "השהיית האודיו‑בוק",
        ["Playback position"] = "מיקום בהשמעה",
        ["{0} of {1}"] = "{0} מתוך {1}",
        ["Playback speed, normal"] = "מהירות השמעה, רגילה",
        ["Playback speed, {0} times"] = "מהירות השמעה, פי {0}",
        ["one second"] = "שנייה אחת",
        ["{0} seconds"] = "{0} שניות",
    };

    /// <summary>
    /// The main window: the navigation rail, its help links, and the Home page with its weekly
    /// totals and reading history.
    /// </summary>
    private static readonly Dictionary<string, string> MainWindow = new(StringComparer.Ordinal)
    {
        ["Home"] = "בית",
        ["Voices"] = "קולות",
        ["Settings"] = "הגדרות",
        ["Help"] = "עזרה",
        ["Navigation"] = "ניווט",
        ["Couldn't open LorvoLix: {0}"] = "לא ניתן לפתוח את LorvoLix: {0}",
        ["Show Library"] = "הצגת הספרייה",
        ["Your starred documents and audiobooks, in one place."] = "המסמכים שסימנתם בכוכב והאודיו‑בוקים שלכם, במקום אחד.",
        ["Open in Settings"] = "פתיחה בהגדרות",
        ["Choose the voice that reads to you, and try it."] = "בחרו את הקול שמקריא לכם, ונסו אותו.",
        ["Your plan, your reading credit and signing in."] = "המסלול שלכם, יתרת הקריאה והתחברות.",
        ["Report a problem or suggest an idea"] = "דיווח על בעיה או הצעת רעיון",
        ["Write to us from here. We read every message."] = "כתבו לנו מכאן. אנחנו קוראים כל הודעה.",
        ["Keyboard shortcuts"] = "קיצורי מקשים",
        ["See and change the keys that read for you."] = "המקשים שמקריאים בשבילכם, ואיך לשנות אותם.",
        ["Run setup again"] = "הגדרה מחדש",
        ["At the end of Settings ▸ General."] = "בסוף הגדרות ◂ כללי.",
        ["What stays on this PC and what is sent."] = "מה נשאר במחשב הזה ומה נשלח.",
        ["Visit the website"] = "מעבר לאתר",
        // Home
        ["Good morning"] = "בוקר טוב",
        ["Good afternoon"] = "צהריים טובים",
        ["Good evening"] = "ערב טוב",
        ["Good night"] = "לילה טוב",
        ["What would you like to hear?"] = "מה תרצו לשמוע?",
        ["Quick actions"] = "פעולות מהירות",
        ["Open a document"] = "פתיחת מסמך",
        ["PDF, EPUB, Word or text"] = "PDF, EPUB, Word או טקסט",
        ["Shortcut: {0}"] = "קיצור: {0}",
        ["Continue listening"] = "המשך האזנה",
        ["Plays the audiobook"] = "משמיע את האודיו‑בוק",
        ["Reads the document aloud"] = "מקריא את המסמך בקול",
        ["This week"] = "השבוע",
        ["Listened"] = "זמן האזנה",
        ["Words"] = "מילים",
        ["Pages recognized"] = "עמודים שזוהו",
        ["This week you listened for {0}, heard {1} and recognized {2}."] =
            "השבוע האזנתם {0}, שמעתם {1} וזוהו {2}.",
        ["one word"] = "מילה אחת",
        ["{0} words"] = "{0} מילים",
        ["one page"] = "עמוד אחד",
        ["{0} pages"] = "{0} עמודים",
        ["{0} min"] = "{0} דק׳",
        ["{0} h"] = "{0} שע׳",
        ["{0} h {1} min"] = "{0} שע׳ ו‑{1} דק׳",
        ["one minute"] = "דקה אחת",
        ["{0} minutes"] = "{0} דקות",
        ["one hour"] = "שעה אחת",
        ["{0} hours"] = "{0} שעות",
        // Dates
        ["{0}, {1} {2}"] = "{0}, {1} ב{2}",
        ["{0}, {1} {2} {3}"] = "{0}, {1} ב{2} {3}",
        ["Sunday"] = "יום ראשון",
        ["Monday"] = "יום שני",
        ["Tuesday"] = "יום שלישי",
        ["Wednesday"] = "יום רביעי",
        ["Thursday"] = "יום חמישי",
        ["Friday"] = "יום שישי",
        ["Saturday"] = "יום שבת",
        // Abbreviated day names
        ["Sun"] = "א׳",
        ["Mon"] = "ב׳",
        ["Tue"] = "ג׳",
        ["Wed"] = "ד׳",
        ["Thu"] = "ה׳",
        ["Fri"] = "ו׳",
        ["Sat"] = "ש׳",
        // Month names
        ["January"] = "ינואר",
        ["February"] = "פברואר",
        ["March"] = "מרץ",
        ["April"] = "אפריל",
        ["May"] = "מאי",
        ["June"] = "יוני",
        ["July"] = "יולי",
        ["August"] = "אוגוסט",
        ["September"] = "ספטמבר",
        ["October"] = "אוקטובר",
        ["November"] = "נובמבר",
        ["December"] = "דצמבר",
        ["History"] = "היסטוריה",
        ["Today"] = "היום",
        ["Yesterday"] = "אתמול",
        ["Translated"] = "תורגם",
        ["New readings aren't being saved."] = "הקראות חדשות לא נשמרות.",
        ["Show More"] = "הצגת עוד",
        ["Copy Text"] = "העתקת הטקסט",
        ["Delete from History"] = "מחיקה מההיסטוריה",
        ["Reads it again"] = "מקריא שוב",
        ["Opens the document where you left off"] = "פותח את המסמך במקום שבו הפסקתם",
        ["Nothing read yet"] = "עוד לא הוקרא כלום",
        ["What you listen to shows up here, day by day."] = "מה שתאזינו לו יופיע כאן, יום אחר יום.",
        ["Try It Now"] = "נסו עכשיו",
        ["Hi, I'm LorvoLix. Select text in any app, or press a key, and I'll read it to you."] =
            "שלום, אני LorvoLix. סמנו טקסט בכל אפליקציה, או לחצו על מקש, ואקריא לכם אותו.",
        ["History is off"] = "ההיסטוריה כבויה",
        ["Turn on Save reading history to see what you read here."] = "הפעילו את „שמירת היסטוריית קריאה” כדי לראות כאן מה הוקרא.",
        ["Reading history"] = "היסטוריית קריאה",
        ["Save reading history"] = "שמירת היסטוריית קריאה",
        ["Home lists what you read, when, and in which app. It stays on this PC and is never sent anywhere."] =
            "מסך הבית מציג מה הוקרא, מתי ובאיזו אפליקציה. המידע נשאר במחשב הזה ולא נשלח לשום מקום.",
        ["Off keeps only daily totals for This week: time, words and pages. No text and no app names."] =
            "כשהאפשרות כבויה נשמרים רק סיכומים יומיים ל„השבוע”: זמן, מילים ועמודים. בלי טקסט ובלי שמות אפליקציות.",
        ["Clear history"] = "ניקוי ההיסטוריה",
        ["Clear…"] = "ניקוי…",
        ["Clear your reading history?"] = "לנקות את היסטוריית הקריאה?",
        ["This deletes every saved reading and this week's totals from this PC. You can't undo this."] =
            "הפעולה מוחקת מהמחשב הזה את כל ההקראות השמורות ואת הסיכומים של השבוע. אי אפשר לבטל אותה.",
        ["Clear History"] = "ניקוי",
    };

    /// <summary>
    /// The tray menu, the tray tooltip states, the offline-fallback notice and the floating
    /// player's buttons. As the first entry in Parts, this part wins any key it shares with another
    /// part, so changing a value here can also change that text wherever else the same English
    /// string is used. "keypad button {0}" becomes a Hebrew phrase with the number in the middle,
    /// which string.Format places by index.
    /// </summary>
    private static readonly Dictionary<string, string> Menu = new(StringComparer.Ordinal)
    {
        ["Read Full Screen"] = "הקראת כל המסך",
        ["Read Region…"] = "הקראת אזור…",
        ["Translate Region…"] = "תרגום אזור…",
        ["Read Selected Text"] = "הקראת טקסט מסומן",
        ["Pause"] = "השהיה",
        ["Resume"] = "המשך הקראה",
        ["Stop Reading"] = "עצירת ההקראה",
        ["Settings…"] = "הגדרות…",
        ["Quit LorvoLix"] = "יציאה מ‑LorvoLix",
        ["Read"] = "הקראה",
        ["Playback"] = "השמעה",
        ["keypad button {0}"] = "כפתור {0} בלוח המקשים",
        ["LorvoLix: reads your screen aloud"] = "LorvoLix: הקראת טקסט מהמסך",
        ["LorvoLix: reading"] = "LorvoLix: מקריא",
        ["LorvoLix: paused"] = "LorvoLix: ההקראה מושהית",
        ["LorvoLix is running"] = "LorvoLix פועל",
        ["Open Settings…"] = "פתיחת ההגדרות…",
        ["Read full screen:"] = "הקראת כל המסך:",
        ["Read a region:"] = "הקראת אזור:",
        ["Translate region:"] = "תרגום אזור:",
        ["Tip: the tray icon may be hidden in the notification-area overflow (the ^ arrow). The hotkeys always work."] =
            "טיפ: סמל האפליקציה עשוי להיות מוסתר באזור ההודעות (בחץ ^). מקשי הקיצור פועלים תמיד.",
        // Voice fallback notice
        ["Dismiss"] = "סגירה",
        ["Offline, using the on-device voice"] = "אין חיבור, עוברים לקול שבמכשיר",
        ["LorvoLix is already running"] = "LorvoLix כבר פועל",
        // The floating player
        ["LorvoLix player"] = "נגן LorvoLix",
        ["Play"] = "השמעה",
        ["Restart"] = "התחלה מחדש",
        ["Previous sentence"] = "המשפט הקודם",
        ["Next sentence"] = "המשפט הבא",
        ["Stop and close"] = "עצירה וסגירה",
        ["Preparing the read…"] = "מכין את ההקראה…",
        ["Drag to move · Ctrl+scroll to resize"] = "גרירה להזזה · Ctrl+גלילה לשינוי הגודל",
    };

    /// <summary>
    /// A broad part: saving a reading as audio and how a save can fail, usage-statistics consent,
    /// opening documents, the recent-documents list, reading credit, OCR and translation errors,
    /// the continuous-read prompt and voice-fallback notices. "Windows has no {0} voice installed
    /// …" uses {0} three times and its Hebrew twice; string.Format fills every occurrence with the
    /// same argument. Keys such as "Opening {0}… page {1} of {2}" need three arguments, and a
    /// Hebrew value with a higher index than the caller supplies would throw FormatException.
    /// </summary>
    private static readonly Dictionary<string, string> Modules = new(StringComparer.Ordinal)
    {
        ["There's no text to turn into audio."] = "אין טקסט להפוך לשמע.",
        ["Read something aloud first, then save it as audio."] = "יש להקריא משהו קודם, ואז לשמור אותו כקובץ שמע.",
        ["Saves the reading as you heard it, in the same voice and at the same speed. It uses no reading credit."] =
            "ההקראה נשמרת כפי ששמעתם אותה, באותו קול ובאותה מהירות. השמירה לא צורכת יתרת קריאה.",
        // Saving as audio: the missing MP3 encoder, and the ways a save can stop partway.
        ["This PC is missing Windows' MP3 encoder (it comes with the Media Feature Pack), so the reading can't be saved as audio."] =
            "במחשב הזה חסר מקודד ה‑MP3 של Windows, שמגיע עם Media Feature Pack, ולכן אי אפשר לשמור את ההקראה כקובץ שמע.",
        ["The voice produced no audio for this reading."] = "הקול לא הפיק שמע עבור הקריאה הזו.",
        ["Only {0} of {1} parts of the audio came back, so nothing was saved."] =
            "רק {0} מתוך {1} חלקי השמע התקבלו, ולכן שום דבר לא נשמר.",
        ["Couldn't save the audio file to “{0}”: {1}"] = "לא ניתן היה לשמור את קובץ השמע אל “{0}”: {1}",
        ["Your reading credit ran out partway through, so nothing was saved. Top up your reading credit, or save with the free voice, which needs no reading credit."] =
            "יתרת הקריאה שלך נגמרה באמצע, ולכן שום דבר לא נשמר. אפשר לחדש את יתרת הקריאה, או לשמור עם הקול החינמי, שלא מנצל יתרת קריאה.",
        ["Sign in again to save a reading with a premium voice."] = "יש להתחבר מחדש כדי לשמור קריאה עם קול פרימיום.",
        ["The connection dropped partway through, so nothing was saved. Try again."] = "החיבור נותק באמצע, ולכן שום דבר לא נשמר. נסו שוב.",
        ["The voice service didn't answer in time, so nothing was saved. Try again in a moment."] =
            "שירות הקול לא הגיב בזמן, ולכן שום דבר לא נשמר. נסו שוב בעוד רגע.",
        ["The export was stopped, so nothing was saved."] = "הייצוא הופסק, ולכן שום דבר לא נשמר.",
        ["Windows has no {0} voice installed, so the {0} parts were skipped. Add a voice in Windows Settings, under Time & language, then Speech, or choose one of the online voices, which do speak {0}."] =
            "\u200Fבמחשב הזה לא מותקן קול בשפה {0}, ולכן הקטעים ב{0} דולגו. אפשר להוסיף קול בהגדרות Windows, תחת „שעה ושפה” ואז „דיבור”, או לבחור באחד הקולות המקוונים, שכן מדברים {0}.",
        ["Save Reading as Audio…"] = "שמירת ההקראה כקובץ שמע…",
        ["Save Reading as Audio"] = "שמירת ההקראה כקובץ שמע",
        ["Saving as audio"] = "שומר כקובץ שמע",
        ["The free voice, unlimited"] = "הקול החינמי, ללא הגבלה",
        ["Save to:"] = "שמירה אל:",
        ["Choose…"] = "בחירה…",
        ["Save"] = "שמירה",
        ["Saving… {0}%"] = "שומר… {0}%",
        ["Saved to “{0}”."] = "נשמר אל „{0}”.",
        ["Show in Folder"] = "הצגה בתיקייה",
        ["Audio files"] = "קובצי שמע",
        ["Reading {0}"] = "הקראה {0}",
        // Analytics consent (the Settings toggle and the one-time opt-out notice)
        ["Usage statistics"] = "סטטיסטיקות שימוש",
        ["Send usage statistics and crash reports"] = "שליחת סטטיסטיקות שימוש ודוחות קריסה",
        ["LorvoLix sends usage statistics and crash reports so we can set fair prices and reading allowances. They are linked to the account you sign in with. They cover which kind of read you started, which voice, roughly how much text (as a range, never the text), which document formats you open, your app and Windows versions, your computer's memory size (rounded), processor type and core count, the interface language, and which optional features you have switched on; a crash report also says where in LorvoLix's own code the problem happened. They never include what is on your screen, any recognised or document text, or any file name or path. Switching this off stops it immediately and deletes anything still waiting to be sent."] =
            "LorvoLix שולח סטטיסטיקות שימוש ודוחות קריסה, כדי שנוכל לקבוע מחירים ומכסות הקראה הוגנים. הם מקושרים לחשבון שאיתו התחברתם. הם כוללים איזה סוג הקראה התחלתם, באיזה קול, בערך כמה טקסט (כטווח, אף פעם לא הטקסט עצמו), אילו סוגי מסמכים אתם פותחים, את גרסאות האפליקציה ו‑Windows, את גודל הזיכרון של המחשב (בעיגול), את סוג המעבד ומספר הליבות שלו, את שפת הממשק, ואילו תכונות אופציונליות הפעלתם; דוח קריסה מציין גם היכן בקוד של LorvoLix התרחשה התקלה. הם אינם כוללים לעולם את מה שמופיע על המסך שלכם, טקסט שזוהה או טקסט ממסמך, ולא שם קובץ או נתיב. כיבוי האפשרות הזו עוצר את האיסוף מיד ומוחק כל מה שעדיין ממתין לשליחה.",
        ["LorvoLix also sends usage statistics and crash reports, linked to your account. They never include what is on your screen, any recognised or document text, or any file name or path. You can switch this off at any time in Settings."] =
            "בנוסף, LorvoLix שולח סטטיסטיקות שימוש ודוחות קריסה, המקושרים לחשבון שלכם. הם אינם כוללים לעולם את מה שמופיע על המסך שלכם, טקסט שזוהה או טקסט ממסמך, ולא שם קובץ או נתיב. אפשר לכבות את זה בכל רגע בהגדרות.",
        // Opening documents
        ["this file"] = "את הקובץ הזה",
        ["“.{0}” files"] = "קבצי „.{0}”",
        ["LorvoLix can't open {0}. It reads PDF, EPUB, Word (DOCX, DOC), RTF, ODT, text, Markdown and HTML files, and pictures of text."] =
            "\u200FLorvoLix לא יכול לפתוח {0}. הוא קורא קובצי PDF, EPUB, וורד (DOCX, DOC), RTF, ODT, טקסט, Markdown ו‑HTML, וגם תמונות של טקסט.",
        ["“{0}” couldn't be opened. It may be corrupt or not a real document."] = "לא ניתן לפתוח את „{0}”. ייתכן שהוא פגום או שאינו מסמך אמיתי.",
        ["“{0}” is password-protected. Remove the password and try again."] = "„{0}” מוגן בסיסמה. יש להסיר את הסיסמה ולנסות שוב.",
        ["“{0}” has no text to turn into audio. If it is scanned, open it in LorvoLix and it is read from the page itself."] =
            "ב„{0}” אין טקסט שאפשר להפוך לשמע. אם הוא סרוק, פתחו אותו ב‑LorvoLix, והוא יוקרא מתוך הדף עצמו.",
        ["“{0}” is a PDF, and PDF support is missing from this installation. Reinstalling LorvoLix restores it; Word, EPUB and text files still open."] =
            "„{0}” הוא קובץ PDF, ותמיכת ה‑PDF חסרה בהתקנה הזו. התקנה מחדש של LorvoLix תשחזר אותה; קובצי וורד, EPUB וטקסט ממשיכים להיפתח כרגיל.",
        ["{0} · file not found"] = "{0} · הקובץ לא נמצא",
        ["{0} · finished"] = "{0} · נקרא עד הסוף",
        ["{0} · section {1} of {2}"] = "{0} · קטע {1} מתוך {2}",
        ["“{0}” has changed since you last read it. Starting from the beginning."] =
            "„{0}” השתנה מאז הקריאה האחרונה. מתחילים מההתחלה.",
        ["“{0}”, resuming at section {1} of {2}"] = "„{0}”, ממשיכים מקטע {1} מתוך {2}",
        // The read-a-document window.
        ["Recent Documents"] = "מסמכים אחרונים",
        ["No recent documents"] = "אין מסמכים אחרונים",
        ["Open Document…"] = "פתיחת מסמך…",
        ["Opening {0}…"] = "פותח את {0}…",
        ["Opening {0}… page {1} of {2}"] = "פותח את {0}… עמוד {1} מתוך {2}",
        ["Couldn't Open the Document"] = "לא ניתן לפתוח את המסמך",
        ["“{0}” is no longer where it was. It may have been moved or deleted."] =
            "„{0}” כבר אינו במקומו. ייתכן שהועבר או נמחק.",
        // The recent-documents menu's own clearing, and the Font item's localized font name.
        ["Clear the reading list?"] = "לנקות את רשימת הקריאה?",
        ["This forgets all {0} documents and the place you had reached in each one. It can't be undone."] =
            "פעולה זו תשכח את כל {0} המסמכים ואת המקום שאליו הגעתם בכל אחד מהם. לא ניתן לבטל אותה.",
        ["This forgets the one document in the list and the place you had reached in it. It can't be undone."] =
            "פעולה זו תשכח את המסמך היחיד ברשימה ואת המקום שאליו הגעתם בו. לא ניתן לבטל אותה.",
        ["Clear List"] = "ניקוי הרשימה",
        ["System"] = "ברירת מחדל",
        ["Serif"] = "עם תגים",
        ["Rounded"] = "מעוגל",
        ["Monospaced"] = "רוחב אחיד",
        ["Dyslexic"] = "לדיסלקציה",
        // Signing in from the Account window
        ["Creating your account…"] = "יוצר את החשבון שלך…",
        ["Enter the email address for your account."] = "יש להזין את כתובת הדוא״ל של החשבון.",
        ["Enter your password."] = "יש להזין סיסמה.",
        ["Custom highlight color"] = "צבע הדגשה מותאם אישית",
        ["Pause / resume:"] = "השהיה והמשך:",
        // Reading credit
        ["Reading credit left"] = "יתרת הקריאה שנותרה",
        ["Not enough reading credit for all of this. It will finish with the voice built into Windows, which is free. You can top up in Settings ▸ Account."] =
            "אין מספיק יתרת קריאה לכל זה. ההקראה תסתיים עם הקול המובנה בווינדוס, שהוא חינמי. אפשר לחדש את יתרת הקריאה בהגדרות ◂ חשבון.",
        ["A premium voice, about {0} characters of reading"] = "קול פרימיום, בערך {0} תווים של הקראה",
        ["Saving as audio needs an internet connection: the free voice is an online voice, and Windows has no offline voice for saving."] =
            "שמירה כשמע דורשת חיבור לאינטרנט: הקול החינמי הוא קול מקוון, ול‑Windows אין קול לא מקוון לשמירה.",
        ["The free voice is made on this computer: no internet connection is needed."] =
            "הקול החינמי נוצר במחשב הזה: אין צורך בחיבור לאינטרנט.",
        ["You have enough reading credit for this."] = "יש לך מספיק יתרת קריאה לזה.",
        ["This save will use an estimated {0}."] = "השמירה הזו תנצל בערך {0}.",
        ["You have {0} left."] = "נותרו לך {0}.",
        ["You do not have enough reading credit for all of it. The save would stop partway, and nothing is kept when it does."] =
            "אין לך מספיק יתרת קריאה לכל זה. השמירה תיעצר באמצע, ובמקרה כזה שום דבר לא נשמר.",
        ["You will need to sign in again to read. The offline access that lets LorvoLix work for 14 days without an internet connection is removed as well."] =
            "תצטרכו להתחבר מחדש כדי להקריא. גם הגישה הלא‑מקוונת, שמאפשרת ל‑LorvoLix לעבוד 14 יום ללא חיבור לאינטרנט, תוסר.",
        ["The reading was stopped."] = "ההקראה הופסקה.",
        ["No readable text was found."] = "לא נמצא טקסט קריא.",
        ["Text recognition failed. Try again, and if it keeps happening, reinstall LorvoLix."] =
            "\u200Fזיהוי הטקסט נכשל. נסו שוב, ואם זה חוזר על עצמו, התקינו מחדש את LorvoLix.",
        ["Hebrew text recognition is not available right now. Reinstalling LorvoLix restores it."] =
            "\u200Fזיהוי טקסט בעברית אינו זמין כרגע. התקנה מחדש של LorvoLix תחזיר אותו.",
        ["Hebrew text recognition is not installed correctly, so this read used the cloud engine (it uses reading credit). Reinstalling LorvoLix restores the on-device engine."] =
            "\u200Fזיהוי טקסט בעברית אינו מותקן כראוי, ולכן הקריאה הזו השתמשה במנוע הענן (הוא צורך יתרת קריאה). התקנה מחדש של LorvoLix תחזיר את המנוע המקומי.",
        ["The text could not be translated. Check your connection and try again."] = "לא ניתן היה לתרגם את הטקסט. בדקו את החיבור לאינטרנט ונסו שוב.",
        ["The translation service did not answer properly. Try again in a moment."] = "שירות התרגום לא השיב כראוי. נסו שוב בעוד רגע.",
        ["Could not reach the network. Check your connection and try again."] = "לא ניתן היה להתחבר לאינטרנט. בדקו את החיבור ונסו שוב.",
        ["That took too long and was stopped. Try a smaller area."] = "הפעולה ארכה זמן רב מדי והופסקה. נסו אזור קטן יותר.",
        // The three choices shown before LorvoLix reads a whole document with a cloud voice
        ["Reading Credit"] = "יתרת הקריאה",
        ["Read all {0} sections with the {1}?"] = "להקריא את כל {0} הקטעים עם {1}?",
        ["Continuous reading sends each section to be spoken as it is reached, so a long document can use up a lot of your reading credit. It only charges for sections you actually reach. Stopping the reading stops the charges. The voice built into Windows is free and works offline; you can switch in Settings."] =
            "הקראה רציפה שולחת כל קטע להקראה ברגע שמגיעים אליו, ולכן מסמך ארוך עלול לצרוך חלק גדול מיתרת הקריאה. החיוב הוא רק על קטעים שבאמת הגעתם אליהם. עצירת ההקראה עוצרת את החיוב. הקול המובנה בווינדוס הוא חינמי ופועל גם ללא אינטרנט; אפשר להחליף בהגדרות.",
        ["Read Continuously"] = "הקראה רציפה",
        ["Read One Section Only"] = "הקראת קטע אחד בלבד",
        // Voice names for the prompt above
        ["premium voice"] = "קול הפרימיום",
        ["standard voice"] = "הקול הסטנדרטי",
        ["selected voice"] = "הקול שנבחר",
        // A document section's progress line
        ["“{0}”, section {1} of {2}"] = "„{0}”, קטע {1} מתוך {2}",
        // Falling back to another voice
        ["Your reading credit ran out. Continuing with the voice built into Windows."] = "יתרת הקריאה נגמרה. ממשיכים עם הקול המובנה בווינדוס.",
        ["You are signed out. Continuing with the voice built into Windows."] = "אינך מחובר לחשבון. ממשיכים עם הקול המובנה בווינדוס.",
        ["The premium voice could not be reached. Continuing with the voice built into Windows."] = "לא ניתן היה להגיע לקול הפרימיום. ממשיכים עם הקול המובנה בווינדוס.",
        ["The voice could not be reached. Continuing with the voice built into Windows."] = "לא ניתן היה להגיע לקול. ממשיכים עם הקול המובנה בווינדוס.",
        ["No internet connection. Continuing with the voice built into Windows."] = "אין חיבור לאינטרנט. ממשיכים עם הקול המובנה בווינדוס.",
        ["No internet connection. Continuing with the free voice, on this computer."] = "אין חיבור לאינטרנט. ממשיכים עם הקול החינמי, במחשב הזה.",
        ["Your reading credit ran out. Continuing with the free voice."] = "יתרת הקריאה נגמרה. ממשיכים עם הקול החינמי.",
        ["You are signed out. Continuing with the free voice."] = "אינך מחובר לחשבון. ממשיכים עם הקול החינמי.",
        ["The premium voice could not be reached. Continuing with the free voice."] = "לא ניתן היה להגיע לקול הפרימיום. ממשיכים עם הקול החינמי.",
        ["Drag to choose the area to read. Press Esc to cancel."] = "גררו כדי לבחור את האזור להקראה. לביטול, לחצו Esc.",
        // File dialogs' filters
        ["Documents"] = "מסמכים",
        ["All files"] = "כל הקבצים",
        // Document section subtitle
        ["Section {0} of {1}"] = "קטע {0} מתוך {1}",
    };

    /// <summary>
    /// Plan-gated features: what each plan includes, the free tries, and the upgrade buttons.
    /// </summary>
    private static readonly Dictionary<string, string> Plans = new(StringComparer.Ordinal)
    {
        ["Dictation cleanup"] = "ניקוי הכתבה",
        ["Summary is included in the Extended plan"] = "סיכום כלול במסלול המורחב",
        ["Proofreading is included in the Extended plan"] = "הגהה כלולה במסלול המורחב",
        ["Saving as audio is included in the Extended plan"] = "שמירה כקובץ שמע כלולה במסלול המורחב",
        ["Dictation cleanup is included in the Plus plan"] = "ניקוי הכתבה כלול במסלול פלוס",
        ["Opening documents is included in the Plus plan"] = "פתיחת מסמכים כלולה במסלול פלוס",
        ["Premium text recognition is included in the Plus plan"] = "זיהוי טקסט פרימיום כלול במסלול פלוס",
        ["This needs an active subscription"] = "לשם כך צריך מנוי פעיל",
        ["Summarizes a long text and reads you the main points."] = "מסכם טקסט ארוך ומקריא לכם את עיקרי הדברים.",
        ["Finds spelling mistakes and shows you every fix before anything changes."] =
            "מוצאת שגיאות כתיב ומראה לכם כל תיקון לפני שמשהו משתנה.",
        ["Turns a reading or a whole book into an audio file to listen to anywhere."] =
            "הופכת הקראה או ספר שלם לקובץ שמע שאפשר לשמוע בכל מקום.",
        ["Tidies dictated text: punctuation, and words that were misheard."] =
            "מסדר את הטקסט המוכתב: פיסוק, ומילים שלא נשמעו נכון.",
        ["Opens files, books and scans in their own window, and the page moves with the voice."] =
            "פותחת קבצים, ספרים וסריקות בחלון משלהם, והעמוד זז יחד עם הקול.",
        ["Recognizes text on hard-to-read screens and scans more accurately."] =
            "מזהה טקסט במסכים ובסריקות שקשה לקרוא, בדיוק רב יותר.",
        ["You have {0} of {1} free tries left"] = "נשארו לכם {0} מתוך {1} ניסיונות בחינם",
        ["You have one of {0} free tries left"] = "נשאר לכם ניסיון אחד מתוך {0} בחינם",
        ["You have one free try"] = "יש לכם ניסיון אחד בחינם",
        ["You've used the {0} free tries"] = "ניצלתם את {0} הניסיונות בחינם",
        ["You've used the free tries"] = "ניצלתם את הניסיונות בחינם",
        ["You've used your free try"] = "ניצלתם את הניסיון בחינם",
        ["Try now"] = "לנסות עכשיו",
        ["Upgrade plan"] = "לשדרג מסלול",
        ["Upgrade to Plus"] = "לשדרג לפלוס",
        ["Upgrade to Extended"] = "לשדרג למורחב",
        ["Couldn't reach the server to use a free try. Check the internet and try again."] =
            "לא הצלחנו להגיע לשרת כדי להשתמש בניסיון בחינם. בדקו את החיבור לאינטרנט ונסו שוב.",
        ["Dictation cleanup is part of the Plus plan. Dictation itself keeps working."] =
            "ניקוי ההכתבה כלול במסלול פלוס. ההכתבה עצמה ממשיכה לעבוד.",
        ["Dictation works on every plan. Tidying the text is part of the Plus plan, with {0} free tries."] =
            "ההכתבה עובדת בכל מסלול. סידור הטקסט כלול במסלול פלוס, עם {0} ניסיונות בחינם.",
        ["Proofreading is part of the Extended plan, with {0} free tries."] =
            "הגהה כלולה במסלול המורחב, עם {0} ניסיונות בחינם.",
        ["Summaries are part of the Extended plan, with {0} free tries."] =
            "סיכום כלול במסלול המורחב, עם {0} ניסיונות בחינם.",
        ["Opening your own documents is part of the Plus plan, with {0} free tries."] =
            "פתיחת מסמכים משלכם כלולה במסלול פלוס, עם {0} ניסיונות בחינם.",
        ["Audiobooks are part of the Extended plan, with one free try."] =
            "ספרי שמע כלולים במסלול המורחב, עם ניסיון אחד בחינם.",
        ["Checking your plan…"] = "בודק את המסלול…",
    };

    /// <summary>
    /// The player's accessible names and short status lines. "Speed: {0}" takes a ready-made speed
    /// string as argument 0. "Paused" and "Resumed" are bare words here, so a screen reader or
    /// status area hears the full Hebrew phrases stored as their values.
    /// </summary>
    private static readonly Dictionary<string, string> Player = new(StringComparer.Ordinal)
    {
        ["Player"] = "נגן ההקראה",
        ["More options"] = "אפשרויות נוספות",
        ["Preparing…"] = "מתכונן…",
        ["Reading progress"] = "התקדמות ההקראה",
        ["Reading speed"] = "מהירות ההקראה",
        ["Reading voice"] = "קול ההקראה",
        ["Player size"] = "גודל הנגן",
        ["Paused"] = "ההקראה הושהתה",
        ["Resumed"] = "ההקראה ממשיכה",
        ["Speed: {0}"] = "מהירות: {0}",
        ["Applies from the next read"] = "ייכנס לתוקף מההקראה הבאה",
        ["Basic voice"] = "הקול הבסיסי",
        ["Hide after each read"] = "הסתרה אחרי כל הקראה",
        ["Go to the player"] = "מעבר לנגן ההקראה",
    };

    /// <summary>
    /// Proofreading from selection to replacement: titles, progress, result counts, the long-text
    /// cost prompt, replace outcomes and failures. "Proofread Selected Text" and "Proofread
    /// selected text" differ only in case and map to different Hebrew, and ordinal lookup keeps
    /// them apart. "1 correction." and "{0} corrections." are separate keys, so the caller decides
    /// which applies. "Proofreading… part {0} of {1}" formatted with 2 and 5 shows part 2 of 5.
    /// </summary>
    private static readonly Dictionary<string, string> Proofread = new(StringComparer.Ordinal)
    {
        // The source window's title, and the result window's.
        ["Proofread Selected Text"] = "הגה את הטקסט המסומן",
        ["Proofread selected text"] = "הגהת הטקסט המסומן",
        ["Proofreading"] = "הגהה",
        // The progress line, and the card's own summary of what came back.
        ["Proofreading…"] = "בודק את הטקסט…",
        ["Proofreading is ready"] = "ההגהה מוכנה",
        ["No mistakes found."] = "לא נמצאו שגיאות.",
        ["Punctuation fixed."] = "תוקן הפיסוק.",
        ["1 correction."] = "תיקון אחד.",
        ["{0} corrections."] = "{0} תיקונים.",
        ["1 needs your check."] = "תיקון אחד צריך את הבדיקה שלך.",
        ["{0} need your check."] = "{0} תיקונים צריכים את הבדיקה שלך.",
        ["The answer changed a lot of the text. Check it before you replace."] =
            "התיקון שינה הרבה מהטקסט. כדאי לבדוק אותו לפני ההחלפה.",
        ["Part of the text was not checked, because the answer did not look right. It stays as you wrote it."] =
            "חלק מהטקסט לא נבדק, כי התשובה עליו לא נראתה תקינה. הוא נשאר כמו שכתבת.",
        // The result card's pieces: the corrected text, the short list, and each entry.
        ["Corrected text"] = "הטקסט המתוקן",
        ["Add: {0}"] = "הוספה: {0}",
        ["Remove: {0}"] = "מחיקה: {0}",
        ["Check this"] = "לבדוק",
        ["Grammar"] = "דקדוק",
        ["Replace"] = "החלפה",
        ["Changes"] = "שינויים",
        // Long texts: the size limit, the cost prompt and the progress.
        ["The selected text is too long to proofread at once. Select up to about {0} pages at a time."] =
            "הטקסט שסימנת ארוך מדי להגהה אחת. אפשר לסמן עד כ־{0} עמודים בכל פעם.",
        ["Proofread about {0} pages?"] = "להגיה כ־{0} עמודים?",
        ["This uses about {0}% of this month's balance."] = "ההגהה תשתמש בכ־{0}% מהיתרה של החודש.",
        ["This uses about {0}% of the balance you have left."] = "ההגהה תשתמש בכ־{0}% מהיתרה שנשארה.",
        ["This uses less than one percent of this month's balance."] = "ההגהה תשתמש בפחות מאחוז אחד מהיתרה של החודש.",
        ["This uses less than one percent of the balance you have left."] = "ההגהה תשתמש בפחות מאחוז אחד מהיתרה שנשארה.",
        ["There is not enough balance left for all of it, so part of the text will not be checked."] =
            "היתרה שנשארה לא מספיקה לכל הטקסט, ולכן חלק ממנו לא ייבדק.",
        ["It can take a minute or two, and it can be stopped at any time."] = "זה יכול לקחת דקה או שתיים, ואפשר לעצור בכל רגע.",
        ["Proofread"] = "להגיה",
        ["Proofreading… part {0} of {1}"] = "בודק את הטקסט… חלק {0} מתוך {1}",
        ["Stop"] = "עצירה",
        ["Proofreading stopped."] = "ההגהה נעצרה.",
        ["Proofreading stopped. The rest of the text was not checked."] = "ההגהה נעצרה. שאר הטקסט לא נבדק.",
        // Putting the corrected text back, and what can stop it.
        ["Text replaced."] = "הטקסט הוחלף.",
        ["Could not replace here. The text was copied instead."] = "לא הצלחתי להחליף כאן. הטקסט הועתק במקום.",
        ["The text is no longer selected, so nothing was replaced. Select it again, then press Replace."] =
            "הטקסט כבר לא מסומן, ולכן לא הוחלף כלום. צריך לסמן אותו שוב וללחוץ על ״החלפה״.",
        ["The selection changed, so nothing was replaced. The text was copied instead."] =
            "הסימון השתנה, ולכן לא הוחלף כלום. הטקסט הועתק במקום.",
        // The failures.
        ["Proofreading works in other apps. Select text there, then try again."] = "ההגהה עובדת בתוכנות אחרות. צריך לסמן שם טקסט ולנסות שוב.",
        ["Sign in to your account to proofread."] = "כדי להשתמש בהגהה צריך להתחבר לחשבון.",
        ["Not enough credits to proofread this text."] = "אין מספיק קרדיטים כדי להגיה את הטקסט הזה.",
        ["The selected text is too long."] = "הטקסט שסימנת ארוך מדי.",
        ["No connection to the server. Check the internet and try again."] = "אין חיבור לשרת. בדוק את האינטרנט ונסה שוב.",
        ["Proofreading failed. Try again."] = "ההגהה נכשלה. נסה שוב.",
        ["Part of the text was not checked: {0}"] = "חלק מהטקסט לא נבדק: {0}",
    };

    /// <summary>
    /// Progress lines for the screen-reading pipeline (recognizing, translating, adding nikud,
    /// generating speech) and the empty-selection message. As the second entry in Parts, these
    /// values are overridden only by Menu on a shared key.
    /// </summary>
    private static readonly Dictionary<string, string> Reading = new(StringComparer.Ordinal)
    {
        ["Recognizing…"] = "מזהה טקסט…",
        ["Translating…"] = "מתרגם…",
        ["Adding nikud…"] = "מוסיף ניקוד…",
        ["Generating speech…"] = "מפיק דיבור…",
        ["Nothing selected. Select text with the mouse first."] = "לא סומן טקסט. יש לסמן טקסט עם העכבר קודם.",
    };

    /// <summary>The reading pane's own controls.</summary>
    private static readonly Dictionary<string, string> ReadingPane = new(StringComparer.Ordinal)
    {
        ["Reading pane"] = "חלונית הקריאה",
        ["Reading text"] = "טקסט ההקראה",
        ["Reading pane controls"] = "פקדי חלונית הקריאה",
        ["Smaller text"] = "טקסט קטן יותר",
        ["Larger text"] = "טקסט גדול יותר",
        ["Dyslexia mode"] = "מצב דיסלקציה",
        ["Line focus"] = "מיקוד שורה",
        ["Line focus works in dyslexia mode."] = "מיקוד שורה פועל במצב דיסלקציה.",
        ["Paper background"] = "רקע נייר",
    };

    /// <summary>
    /// Three notices about premium OCR and voice playback: sending a screen image off the PC, the
    /// per-page cost and a preview failure. Their keys are full sentences, so even a change in
    /// punctuation in the calling code would stop them from matching.
    /// </summary>
    private static readonly Dictionary<string, string> PremiumNotices = new(StringComparer.Ordinal)
    {
        ["Premium OCR sends our servers an image of the region you selected, or of the whole screen. It can include emails and passwords."] =
            "זיהוי הפרימיום שולח לשרתים שלנו תמונה של האזור שבחרתם, או של כל המסך. היא יכולה לכלול הודעות דוא״ל וסיסמאות.",
        ["Each page uses reading credit."] = "כל עמוד צורך מיתרת הקריאה.",
        ["Couldn't play this voice. Check your internet connection and try again."] = "לא הצלחנו להשמיע את הקול. בדקו את החיבור לאינטרנט ונסו שוב.",
    };

    private static readonly Dictionary<string, string> Settings = new(StringComparer.Ordinal)
    {
        ["LorvoLix Settings"] = "הגדרות LorvoLix",
        ["Reading, voice and shortcuts"] = "הקראה, קול וקיצורי מקשים",
        ["Keep the last reading on this PC, for troubleshooting"] = "שמירת ההקראה האחרונה במחשב, לצורך אבחון תקלות",
        ["Saves the picture the reader used and the words it found, into the LorvoLix folder under Local AppData. Only the most recent one is kept, and nothing is ever sent anywhere."] =
            "\u200Fשומר את התמונה שההקראה השתמשה בה ואת המילים שזוהו, בתיקיית LorvoLix תחת Local AppData. נשמרת רק ההקראה האחרונה, ושום דבר לא נשלח לשום מקום.",
        ["Voice"] = "קול",
        ["Reading"] = "קריאה",
        ["Text"] = "טקסט",
        ["Shortcuts"] = "קיצורי מקשים",
        ["About"] = "אודות",
        ["Voice engine"] = "מנוע הקול",
        ["English voice"] = "קול באנגלית",
        ["Hebrew voice"] = "קול בעברית",
        ["Male"] = "גבר",
        ["Female"] = "אישה",
        ["female voice"] = "קול נשי",
        ["male voice"] = "קול גברי",
        ["Speech rate"] = "מהירות הדיבור",
        ["Preview failed"] = "השמעת הדוגמה נכשלה",
        ["This voice has no bundled sample yet. Reading aloud still works."] = "לקול הזה עדיין אין דוגמה מצורפת. ההקראה עצמה עובדת כרגיל.",
        ["Speak Hebrew and English with separate voices"] = "הקראת עברית ואנגלית בקולות נפרדים",
        ["Preview"] = "השמעת דוגמה",
        ["On-device, private, offline"] = "במכשיר, פרטי, ללא אינטרנט",
        ["Basic voice, free"] = "קול בסיסי, חינמי",
        ["Standard voice, cloud, metered"] = "קול רגיל, בענן, לפי שימוש",
        ["Premium voice, cloud, metered (best Hebrew)"] = "קול פרימיום, בענן, לפי שימוש (העברית הטובה ביותר)",
        ["Show a reading pane while reading"] = "הצגת חלונית הקריאה בזמן ההקראה",
        ["Show LorvoLix in ‘Open with’"] = "הצגת LorvoLix בתפריט „פתח באמצעות”",
        ["Pane font"] = "גופן החלונית",
        ["Pane text size"] = "גודל הטקסט בחלונית",
        ["Dyslexia reading"] = "קריאה לדיסלקציה",
        ["Letter spacing"] = "ריווח אותיות",
        ["Letter spacing is not available on Windows."] = "ב‑Windows אין אפשרות לריווח אותיות.",
        ["Word spacing"] = "ריווח מילים",
        ["Line spacing"] = "ריווח שורות",
        ["Text recognition"] = "זיהוי טקסט",
        ["OCR engine"] = "מנוע זיהוי הטקסט",
        ["On-device recognition works well for almost everyone. If you see mistakes, or you read pointed or biblical text, switch to premium OCR."] =
            "מנוע הזיהוי במכשיר עובד בצורה נהדרת לרוב המוחלט של המשתמשים. אם נתקלים בטעויות, או קוראים טקסט מנוקד או תנ״כי, מומלץ לעבור למנוע הזיהוי המתקדם.",
        ["Checking text-recognition support…"] = "בודק את תמיכת זיהוי הטקסט…",
        ["Tesseract Hebrew data was NOT found. Hebrew is not recognized. Reinstall LorvoLix, or install Tesseract with the Hebrew language data and add it to PATH."] =
            "נתוני העברית של Tesseract לא נמצאו. עברית אינה מזוהה. יש להתקין מחדש את LorvoLix, או להתקין את Tesseract עם נתוני השפה העברית ולהוסיף אותו ל‑PATH.",
        ["Translate to"] = "תרגום ל‑",
        ["Highlight color"] = "צבע ההדגשה",
        ["Current highlight color"] = "צבע ההדגשה הנוכחי",
        ["Custom…"] = "מותאם אישית…",
        ["Yellow"] = "צהוב",
        ["Orange"] = "כתום",
        ["Green"] = "ירוק",
        ["Blue"] = "כחול",
        ["Pink"] = "ורוד",
        ["Purple"] = "סגול",
        ["Read full screen"] = "הקראת כל המסך",
        ["Read region"] = "הקראת אזור",
        ["Pause / resume reading"] = "השהיה / המשך הקראה",
        ["Translate region"] = "תרגום אזור",
        ["Read selected text"] = "הקראת טקסט מסומן",
        ["{0} is already used for “{1}”. Choose a different combination."] =
            "{0} כבר משמש ל„{1}”. יש לבחור צירוף אחר.",
        ["Windows does not accept the shortcut for “{0}”. Choose a different combination."] =
            "\u200FWindows לא מקבל את הקיצור של „{0}”. יש לבחור צירוף אחר.",
        ["Another app is already using this shortcut: {0}"] = "אפליקציה אחרת כבר משתמשת בקיצור הזה: {0}",
        ["Press shortcut… (Esc to cancel)"] = "הקשו צירוף… (Esc לביטול)",
        ["Click a shortcut, then press a new key combination (needs at least Ctrl, Alt or Win). These work globally, even when the tray icon is hidden."] =
            "יש ללחוץ על קיצור ואז להקיש צירוף מקשים חדש (נדרש לפחות \u200ECtrl\u200E, \u200EAlt\u200E או \u200EWin\u200E). הקיצורים פועלים בכל מקום, גם כשסמל האפליקציה מוסתר.",
        ["Show while reading"] = "הצגה בזמן הקראה",
        ["Always visible"] = "מוצגים תמיד",
        ["Off"] = "אף פעם",
        ["Privacy"] = "פרטיות",
        ["Privacy policy"] = "מדיניות פרטיות",
        ["Terms of use"] = "תנאי שימוש",
        ["Couldn't open your browser. The page is at {0}"] = "לא ניתן היה לפתוח את הדפדפן. העמוד נמצא בכתובת {0}",
        ["The free voice, the Windows voices and on-device text recognition run entirely on this PC. Some features send data off this PC, and only when you use them. The premium voices send the text being read, and premium OCR sends an image of the region you selected, or of the whole screen for a full-screen read. Both go through our servers to the speech and OCR providers. The free voice sends the text being read to our voice provider only while it cannot read on this PC: before its engine is installed, or on a PC too slow for it. Automatic nikud sends the Hebrew text to Dicta (dicta.org.il), and Translate sends the text to Google Translate. Summarize and Proofread send the selected text through our servers to Claude, Anthropic's AI service, which writes the summary or the correction. Your sign-in is stored in Windows Credential Manager, never in settings files."] =
            "הקול החינמי, הקולות של Windows וזיהוי הטקסט שבמכשיר פועלים כולם במחשב הזה. חלק מהתכונות שולחות מידע אל מחוץ למחשב, ורק כשמשתמשים בהן. קולות הפרימיום שולחים את הטקסט שמוקרא, וזיהוי הפרימיום שולח תמונה של האזור שבחרתם, או של כל המסך כשמקריאים את כולו. שניהם עוברים דרך השרתים שלנו אל ספקי הדיבור והזיהוי. הקול החינמי שולח את הטקסט שמוקרא לספק הקול שלנו רק כל עוד אינו יכול להקריא במחשב הזה: לפני שמנוע הקול הותקן, או במחשב איטי מדי בשבילו. ניקוד אוטומטי שולח את הטקסט העברי ל‑Dicta (dicta.org.il), ותרגום שולח את הטקסט ל‑Google Translate. הסיכום וההגהה שולחים את הטקסט המסומן דרך השרתים שלנו אל Claude, שירות הבינה המלאכותית של Anthropic, שכותב את הסיכום או את התיקון. פרטי ההתחברות שלכם נשמרים במנהל האישורים של Windows, ולעולם לא בקובצי ההגדרות.",
        ["Acknowledgements"] = "תודות",
        ["Open-source software and licences"] = "תוכנות קוד פתוח ורישיונות",
        ["LorvoLix is built with open-source software and data. Their copyright notices and licences."] =
            "LorvoLix בנויה עם תוכנות ונתונים בקוד פתוח. הודעות זכויות היוצרים והרישיונות שלהם.",
        ["View…"] = "הצגה…",
        ["The notices file is missing from this installation. Reinstall LorvoLix to restore it."] = "קובץ ההודעות חסר בהתקנה הזו. התקינו מחדש את LorvoLix כדי לשחזר אותו.",
        // The interface language control and the restart notice it shows when it changes.
        ["Interface language"] = "שפת הממשק",
        ["LorvoLix will restart to change the interface language."] = "\u200FLorvoLix יופעל מחדש כדי להחליף את שפת הממשק.",
        ["The interface language changes when LorvoLix restarts. Nothing you have set is lost.\n\nRestart now?"] =
            "שפת הממשק תשתנה כאשר LorvoLix יופעל מחדש. שום דבר שהגדרתם לא יאבד.\n\nלהפעיל מחדש עכשיו?",
        ["Restart Now"] = "הפעלה מחדש עכשיו",
        ["Quit and reopen LorvoLix to apply the new interface language."] = "יש לסגור ולפתוח מחדש את LorvoLix כדי להחיל את שפת הממשק החדשה.",
    };

    /// <summary>
    /// The Settings layout: the category strip, search, language and setup, engine
    /// descriptions, documents, dyslexia options, the player and highlight, OCR, shortcuts and
    /// About. "Change {0}" and "Speech rate, {0}" take a name or value as argument 0. "Translates
    /// into {0}." becomes a Hebrew phrase with the prefix "ל" joined directly to {0}, so argument 0
    /// is expected to be a language name that can follow it.
    /// </summary>
    private static readonly Dictionary<string, string> SettingsLayout = new(StringComparer.Ordinal)
    {
        // The category strip
        ["General"] = "כללי",
        ["Dyslexia"] = "דיסלקציה",
        ["Highlight & player"] = "הדגשה ונגן",
        ["About & privacy"] = "אודות ופרטיות",
        // The search filter box and its empty state
        ["Search"] = "חיפוש",
        ["Search settings"] = "חיפוש בהגדרות",
        ["Settings sections"] = "חלקי ההגדרות",
        ["No matches"] = "אין תוצאות",
        ["Back to Settings"] = "חזרה להגדרות",
        // Language and startup
        ["Language"] = "שפה",
        ["Changing it restarts LorvoLix. Your settings stay."] = "שינוי השפה מפעיל מחדש את LorvoLix. ההגדרות נשמרות.",
        ["Check for updates now"] = "בדיקת עדכונים עכשיו",
        ["Setup"] = "הגדרה ראשונית",
        ["Go through the first setup again: voices, reading and shortcuts."] = "חוזרים על ההגדרה הראשונית: קולות, קריאה וקיצורי מקשים.",
        ["Open Setup…"] = "פתיחת ההגדרה…",
        // Engine choice
        ["Engine"] = "מנוע",
        ["Free natural voices over the internet."] = "קולות טבעיים בחינם, דרך האינטרנט.",
        ["Natural Hebrew voices in the cloud."] = "קולות עבריים טבעיים בענן.",
        ["Our most natural voices, best for Hebrew."] = "הקולות הטבעיים ביותר שלנו, הטובים ביותר לעברית.",
        ["Cloud voices estimate the highlight, so a word can light up a little early or late."] =
            "בקולות הענן ההדגשה משוערת, ולכן מילה עשויה להיות מודגשת מעט מוקדם או מאוחר.",
        ["Cloud voices send the text on your screen, which can include emails and passwords, to our servers. Each read uses reading credit."] =
            "קולות הענן שולחים לשרתים שלנו את הטקסט שעל המסך, שעשוי לכלול הודעות דוא״ל וסיסמאות. כל הקראה צורכת מיתרת הקריאה.",
        ["Basic voices are free natural voices, with no limit and no account. The recognized text is sent to our voice provider to generate speech, so they need an internet connection. Without one, English can still be read by the voice built into Windows, but Hebrew cannot, because Windows does not include a Hebrew voice."] =
            "הקולות הבסיסיים הם קולות טבעיים בחינם, ללא הגבלה וללא חשבון. הטקסט שזוהה נשלח לספק הקול שלנו כדי להפיק ממנו דיבור, ולכן נדרש חיבור לאינטרנט. בלי חיבור, את האנגלית עדיין יכול להקריא הקול המובנה של Windows, אבל לא את העברית, כי Windows אינו כולל קול עברי.",
        ["Each engine keeps its own speed."] = "לכל מנוע נשמרת מהירות משלו.",
        ["Speech rate, {0}"] = "מהירות הדיבור, {0}",
        // Documents
        ["Large text that highlights each word. Click a word to read from there."] = "טקסט גדול שמדגיש כל מילה. לחיצה על מילה מתחילה להקריא ממנה.",
        ["Documents and Hebrew"] = "מסמכים ועברית",
        ["Read documents continuously"] = "הקראת מסמכים ברצף",
        ["Go on to the next section by itself."] = "ממשיך לקטע הבא מעצמו.",
        ["Adds vowel points so Hebrew is pronounced right. The text is sent to Dicta (dicta.org.il), so it needs internet."] =
            "מוסיף ניקוד כדי שהעברית תיהגה נכון. הטקסט נשלח אל Dicta (dicta.org.il), ולכן נדרש חיבור לאינטרנט.",
        ["Translate sends the text to Google Translate."] = "התרגום שולח את הטקסט אל Google Translate.",
        // Dyslexia
        ["Dyslexia fonts, spacing and focus in the pane."] = "גופנים לדיסלקציה, ריווח ומיקוד בחלונית.",
        ["Bionic reading"] = "קריאה ביונית",
        ["Bold word beginnings."] = "הדגשת תחילת המילים.",
        ["Dim every line but the one being read."] = "עמעום כל השורות מלבד זו שמוקראת.",
        ["Uses OpenDyslexic and Dyslex-Kriyah. Pick Dyslexic under Pane font for the font alone."] =
            "משתמש ב‑OpenDyslexic וב‑Dyslex‑Kriyah. לגופן בלבד, בחרו „דיסלקטי” תחת „גופן החלונית”.",
        ["Dyslexia fonts for Hebrew and Latin, adjustable spacing, bionic reading and a line-focus ruler."] =
            "גופנים לדיסלקציה בעברית ובלטינית, ריווח מתכוונן, קריאה ביונית וסרגל מיקוד שורה.",
        // The player and the highlight
        ["Floating player"] = "הנגן הצף",
        ["Show the player"] = "הצגת הנגן",
        ["While reading"] = "בזמן הקראה",
        ["With Always, the player hides a few seconds after a read ends."] = "כשהנגן מוצג תמיד, הוא נעלם כמה שניות אחרי סוף ההקראה.",
        ["Drag the player anywhere. Hold Ctrl and scroll on it to resize."] = "אפשר לגרור את הנגן לכל מקום. כדי לשנות את גודלו, החזיקו Ctrl וגללו מעליו.",
        ["Highlight"] = "הדגשה",
        ["Always"] = "תמיד",
        ["Private, offline and unlimited."] = "פרטי, ללא אינטרנט וללא הגבלה.",
        ["Best Hebrew accuracy. Each page uses reading credit."] = "הדיוק הטוב ביותר בעברית. כל עמוד צורך מיתרת הקריאה.",
        ["If a cloud read fails or your reading credit runs out, LorvoLix uses on-device OCR."] = "אם הזיהוי בענן נכשל או שיתרת הקריאה נגמרת, LorvoLix עובר לזיהוי במכשיר.",
        // Text recognition
        ["Premium OCR"] = "זיהוי הפרימיום",
        // Shortcuts
        ["Global shortcuts"] = "קיצורי מקשים כלליים",
        ["Change"] = "שינוי",
        ["Change {0}"] = "שינוי {0}",
        ["Click Change, then press the new keys, including Ctrl, Alt or Win. They work in every app, even when the tray icon is hidden."] =
            "יש ללחוץ על „שינוי” ולהקיש את הצירוף החדש, כולל Ctrl,\u200F Alt או Win. הקיצורים פועלים בכל אפליקציה, גם כשהסמל במגש מוסתר.",
        ["Only while reading. It never starts one."] = "פועל רק בזמן הקראה, ולעולם אינו מתחיל הקראה.",
        ["Reads the text you selected with the mouse."] = "מקריא את הטקסט שסימנתם בעכבר.",
        ["Needs an active subscription."] = "נדרש מנוי פעיל.",
        ["Translates into {0}."] = "מתרגם ל{0}.",
        // About
        ["Pro edition"] = "מהדורת Pro",
        ["Free edition"] = "מהדורה חינמית",
        ["What leaves this PC"] = "מה יוצא מהמחשב הזה",
        ["Troubleshooting"] = "אבחון תקלות",
        ["Hebrew and English are recognized on this PC, with Tesseract."] = "עברית ואנגלית מזוהות במחשב הזה, בעזרת Tesseract.",
    };

    /// <summary>
    /// The guided setup window: sign-in and subscription states, returning users, voice choice, the
    /// one-time voice-engine download, comfort settings and the finish page. "Step {0} of {1}" and
    /// "part {0} of {1}" are different keys differing only in wording and case. "{0} of {1} MB"
    /// takes two sizes, so formatting with 40 and 120 shows 40 before "מתוך" and 120 after. "Come
    /// back here … press “{0}”." expects a button label as argument 0.
    /// </summary>
    private static readonly Dictionary<string, string> Setup = new(StringComparer.Ordinal)
    {
        // The guided setup window (first run, and again from Settings ▸ General)
        ["LorvoLix Setup"] = "הגדרת LorvoLix",
        ["Step {0} of {1}"] = "שלב {0} מתוך {1}",
        ["Continue"] = "המשך",
        ["Back"] = "חזרה",
        ["Quit"] = "יציאה",
        ["Status"] = "מצב",
        ["Introduction"] = "מבוא",
        // A step page's progress badge.
        ["part {0} of {1}"] = "חלק {0} מתוך {1}",
        // Not signed in.
        ["Sign in to LorvoLix"] = "התחברות ל‑LorvoLix",
        ["LorvoLix reads what is on your screen aloud. Sign in to get started."] =
            "LorvoLix מקריא בקול את מה שמופיע על המסך. יש להתחבר כדי להתחיל.",
        ["Text is recognized on this PC unless you choose premium OCR, which sends an image of the region you selected, or of the whole screen, through our servers. Reading aloud goes over the internet: the free basic voice sends the text to our voice provider, and the premium voices send it through our servers."] =
            "הטקסט מזוהה במחשב הזה, אלא אם בוחרים בזיהוי הפרימיום, ששולח תמונה של האזור שבחרתם, או של כל המסך, דרך השרתים שלנו. ההקראה עוברת דרך האינטרנט: הקול הבסיסי החינמי שולח את הטקסט לספק הקול שלנו, וקולות הפרימיום שולחים אותו דרך השרתים שלנו.",
        ["Check your email to confirm your account, then sign in."] = "יש לאשר את החשבון בהודעת הדוא״ל שנשלחה, ואז להתחבר.",
        ["Finish signing in in your browser, then come back here."] = "יש להשלים את ההתחברות בדפדפן ואז לחזור לכאן.",
        // Signed in, no subscription.
        ["No active subscription"] = "אין מנוי פעיל",
        ["A subscription unlocks LorvoLix: reading the screen aloud, translation, nikud, the dyslexia reading pane and the premium Hebrew voices. Documents and saving a reading as audio come with the higher plans."] =
            "המנוי פותח את LorvoLix: הקראת המסך, תרגום, ניקוד, חלונית הקריאה לדיסלקציה וקולות הפרימיום בעברית. מסמכים ושמירת הקראה כקובץ שמע נכללים במסלולים הגבוהים.",
        ["Open the subscription page"] = "פתיחת עמוד המנוי",
        ["Use a different account"] = "שימוש בחשבון אחר",
        ["I've subscribed, check again"] = "נרשמתי, בדקו שוב",
        ["Once a subscription is activated, LorvoLix keeps working for 14 days without an internet connection."] =
            "לאחר הפעלת מנוי, LorvoLix ממשיך לעבוד 14 יום גם בלי חיבור לאינטרנט.",
        ["Come back here once you have subscribed, then press “{0}”."] = "יש לחזור לכאן אחרי ההרשמה וללחוץ על „{0}”.",
        ["Couldn't open your browser. The subscription page is at {0}"] =
            "לא ניתן היה לפתוח את הדפדפן. עמוד המנוי נמצא בכתובת {0}",
        ["The subscription still isn't showing as active. If you have just paid, wait a moment and try again."] =
            "המנוי עדיין לא מופיע כפעיל. אם התשלום בוצע ממש עכשיו, כדאי להמתין רגע ולנסות שוב.",
        // Running setup again.
        ["Welcome back"] = "ברוכים השבים",
        ["LorvoLix is already set up on this PC. What would you like to do?"] =
            "LorvoLix כבר מוגדר במחשב הזה. מה תרצו לעשות?",
        ["Go through the settings again"] = "לעבור שוב על ההגדרות",
        ["Take me straight to LorvoLix"] = "ישר ל‑LorvoLix",
        ["Open LorvoLix"] = "פתיחת LorvoLix",
        ["Each screen opens with your current choices. Nothing changes unless you change it."] =
            "כל מסך נפתח עם הבחירות הנוכחיות שלכם. שום דבר לא משתנה אלא אם תשנו אותו.",
        ["Everything you chose last time is still here."] = "כל מה שבחרתם בפעם הקודמת נשמר.",
        ["Reopen this setup any time from Settings ▸ General, under “Run setup again”."] =
            "אפשר לפתוח את ההגדרה הזו מחדש בכל רגע מהגדרות ◂ כללי, בפריט „הגדרה מחדש”.",
        // After subscribing
        ["Thank you for subscribing"] = "תודה שהצטרפתם",
        // Theme 1: welcome to setup
        ["Let's set it up"] = "בואו נגדיר",
        ["Two short steps and LorvoLix is reading to you."] = "שני צעדים קצרים, ו‑LorvoLix כבר מקריא לכם.",
        ["Pick the voices you'll hear, and how fast."] = "בוחרים את הקולות שתשמעו, ובאיזו מהירות.",
        ["Text size and highlight color, your way."] = "גודל הטקסט וצבע ההדגשה, כמו שנוח לכם.",
        ["Nothing here is permanent. It's all in Settings afterwards."] = "שום דבר כאן אינו סופי. הכול נמצא גם בהגדרות.",
        // Theme 2: the voice
        ["Hear any text on your screen, in Hebrew and English."] = "האזינו לכל טקסט שעל המסך, בעברית ובאנגלית.",
        ["Basic voices"] = "קולות בסיסיים",
        ["Free and unlimited, read on this computer. Click a voice to choose it, press play to hear it."] =
            "בחינם וללא הגבלה, מוקרא במחשב הזה. לחצו על קול כדי לבחור בו, ועל ההשמעה כדי לשמוע אותו.",
        ["Free and unlimited, read on this computer."] = "בחינם וללא הגבלה, מוקרא במחשב הזה.",
        // The one-time install of the free voice's engine
        ["Installing the voice engine"] = "התקנת מנוע הקול",
        ["The free voice reads on this computer. It is installed once, and then it reads without an internet connection and without waiting for a server."] =
            "הקול החינמי מקריא במחשב הזה. הוא מותקן פעם אחת, ומאז הוא מקריא בלי חיבור לאינטרנט ובלי לחכות לשרת.",
        ["{0} of {1} MB"] = "{0} מתוך {1} MB",
        ["The voice engine is installed."] = "מנוע הקול הותקן.",
        ["Couldn't download the voice engine. Check your internet connection and try again."] =
            "לא הצלחנו להוריד את מנוע הקול. בדקו את החיבור לאינטרנט ונסו שוב.",
        ["Try again"] = "נסו שוב",
        ["The voice engine couldn't start on this computer. You can continue: the free voice will read through our server instead."] =
            "מנוע הקול לא הצליח לפעול במחשב הזה. אפשר להמשיך: הקול החינמי יקריא דרך השרת שלנו במקום.",
        ["You can choose a premium voice too, on the next screens."] = "במסכים הבאים אפשר לבחור גם קול פרימיום.",
        ["Standard voices"] = "קולות רגילים",
        ["Clear Hebrew from the cloud, counted against your reading credit."] = "עברית ברורה מהענן, על חשבון יתרת הקריאה שלכם.",
        ["Premium voices"] = "קולות הפרימיום",
        ["The most natural Hebrew, counted against your reading credit."] = "העברית הטבעית ביותר, על חשבון יתרת הקריאה שלכם.",
        ["Which engine reads by default"] = "איזה מנוע מקריא כברירת מחדל",
        ["You can switch any time from the player's voice menu, or in Settings."] = "אפשר להחליף בכל רגע מתפריט הקול בנגן, או בהגדרות.",
        ["Reading speed, {0}"] = "מהירות ההקראה, {0}",
        ["Show all {0} voices"] = "הצגת כל {0} הקולות",
        ["Show fewer"] = "הצגת פחות",
        ["Choose a voice"] = "בחירת קול",
        ["Play a sample"] = "השמעת דוגמה",
        ["The sample says the same sentence in every voice, so you can compare them. The premium voices play from a clip bundled with the app, with no internet and at no cost."] =
            "הדוגמה אומרת את אותו משפט בכל הקולות, כדי שאפשר יהיה להשוות ביניהם. קולות הפרימיום מושמעים מהקלטה שמצורפת לאפליקציה, בלי אינטרנט וללא עלות.",
        // Theme 3: making it comfortable to read
        ["Make reading comfortable"] = "שהקריאה תהיה נוחה",
        ["Try it here. You can change it any time in Settings."] = "נסו כאן. אפשר לשנות את זה בכל רגע בהגדרות.",
        ["Comfortable reading"] = "קריאה נוחה",
        ["The reading pane shows what is being read in large, adjustable type, and highlights each word as it is spoken."] =
            "חלונית הקריאה מציגה את מה שמוקרא בגופן גדול וניתן לכוונון, ומדגישה כל מילה בזמן שהיא נאמרת.",
        ["Word highlight"] = "הדגשת מילים",
        ["Marks each word as it is read, on screen and in the pane."] = "מסמנת כל מילה כשהיא נקראת, על המסך ובחלונית הקריאה.",
        ["Large text in a window of its own, while LorvoLix reads."] = "טקסט גדול בחלון משלו, בזמן ש‑LorvoLix מקריא.",
        ["Text size"] = "גודל הטקסט",
        ["Each word lights up as it is read"] = "כל מילה מודגשת כשהיא נקראת",
        ["Highlight preview"] = "תצוגה מקדימה של ההדגשה",
        ["Custom color…"] = "צבע אחר…",
        ["Choose the player's size"] = "בחרו את גודל הנגן",
        ["It shows while LorvoLix reads. Drag the player anywhere, or hold Ctrl and scroll over it to resize it."] =
            "הנגן מופיע בזמן ש‑LorvoLix מקריא. אפשר לגרור אותו לכל מקום, או להחזיק Ctrl ולגלול מעליו כדי לשנות את גודלו.",
        ["The player, at the size you have chosen"] = "הנגן, בגודל שבחרתם",
        // Theme 4: finish
        ["You're ready"] = "הכול מוכן",
        ["Finish"] = "סיום",
        ["LorvoLix lives in the notification area, at the right-hand end of the taskbar. Windows hides new icons there by default: click the “^” arrow to find it, and drag it out to keep it visible."] =
            "LorvoLix יושב באזור ההודעות, בקצה שורת המשימות. ווינדוס מסתירה שם סמלים חדשים כברירת מחדל: אפשר ללחוץ על החץ „^” כדי למצוא אותו, ולגרור אותו החוצה כדי שיישאר גלוי.",
        ["Your shortcuts"] = "קיצורי המקשים שלכם",
        ["They work in any app. Click one to change it."] = "הם עובדים בכל אפליקציה. לחצו על קיצור כדי לשנות אותו.",
        ["Try it now"] = "נסו עכשיו",
        ["Select the sentence, then press"] = "סמנו את המשפט, ואז הקישו",
        ["That's it. It works the same in any app."] = "זהו. זה עובד אותו דבר בכל אפליקציה.",
        ["Everything is in Settings. To walk through this again, choose “Run setup again” in Settings ▸ General."] =
            "הכול נמצא בהגדרות. כדי לעבור על זה שוב, בחרו „הגדרה מחדש” בהגדרות ◂ כללי.",
        ["Run Setup Again…"] = "הגדרה מחדש…",
    };

    /// <summary>The setup's narration: its on/off control and each page's spoken paragraph.</summary>
    private static readonly Dictionary<string, string> SetupNarrationLines = new(StringComparer.Ordinal)
    {
        ["Read the setup aloud"] = "הקראת ההתקנה",
        ["Stop reading the setup aloud"] = "להפסיק להקריא את ההתקנה",
        ["Narration on"] = "ההקראה פועלת",
        ["Narration off"] = "ההקראה כבויה",
        // Status paragraphs
        ["Welcome to LorvoLix. First, sign in to your account. Your plan and your settings come with you."] =
            "ברוכים הבאים לקלי. קודם מתחברים לחשבון. המסלול וההגדרות שלכם עוברים איתכם.",
        ["To start reading, you need a subscription. Choose a plan on the website, then come back here."] =
            "כדי להתחיל לקרוא צריך מנוי. בוחרים מסלול באתר, וחוזרים לכאן.",
        ["Welcome back. You can go through the settings again, take the tour, or go straight to reading."] =
            "טוב לראות אתכם שוב. אפשר לעבור שוב על ההגדרות, לעשות את המדריך, או לעבור ישר לקריאה.",
        ["Thank you for joining. A few short steps, and LorvoLix is reading to you."] =
            "תודה שהצטרפתם. עוד כמה צעדים קצרים, וקלי כבר מקריא לכם.",
        // Each step page's own paragraph
        ["Choose the voice that reads to you. Press play to hear it, and set how fast it reads."] =
            "בוחרים את הקול שיקריא לכם. לוחצים על הפעלה כדי לשמוע אותו, וקובעים כמה מהר הוא יקריא.",
        ["These are the standard voices, from the cloud. Choose one, and set its speed."] = "אלה הקולות הרגילים מהענן. בוחרים אחד, וקובעים את המהירות שלו.",
        ["These are the premium voices, the most natural ones. Choose one, and set its speed."] = "אלה קולות הפרימיום, הטבעיים ביותר. בוחרים אחד, וקובעים את המהירות שלו.",
        ["Make reading comfortable. Choose the color of the highlighted word, and the size of the text."] =
            "שהקריאה תהיה נוחה. בוחרים את צבע המילה המודגשת, ואת גודל הטקסט.",
        ["This is the player. It shows while LorvoLix reads. Choose the size that suits you."] = "זה הנגן. הוא מופיע בזמן שקלי מקריא. בוחרים את הגודל שנוח לכם.",
        ["Don't remember the shortcuts? A small question mark on the screen can show them. Choose whether to turn it on."] =
            "לא זוכרים את הקיצורים? סימן שאלה קטן על המסך יכול להראות אותם. בוחרים אם להדליק אותו.",
        // The install paragraph, and the default-engine choice
        ["The free voice is being installed on this computer. It is installed once, and then it reads even without an internet connection."] =
            "הקול החינמי מותקן עכשיו במחשב. הוא מותקן פעם אחת, ומאז הוא מקריא גם בלי חיבור לאינטרנט.",
        ["Choose which voice reads by default. You can switch any time from the player's voice menu, or in Settings."] =
            "בוחרים איזה קול יקריא בדרך כלל. אפשר להחליף בכל רגע מתפריט הקול בנגן, או בהגדרות.",
        // The finish page, and the tour's own offer
        ["You're ready. LorvoLix waits by the clock, at the end of the taskbar. Try it now: select the sentence, and press the keys shown on the screen."] =
            "הכל מוכן. קלי מחכה ליד השעון, בקצה שורת המשימות. נסו עכשיו: מסמנים את המשפט, ולוחצים על המקשים שעל המסך.",
        ["Before you start: a short tour shows you how to use everything. You try each action yourself, and it takes about ten minutes."] =
            "רגע לפני שמתחילים: מדריך קצר יראה לכם איך משתמשים בכל דבר. תנסו כל פעולה בעצמכם, וזה לוקח כעשר דקות.",
    };

    /// <summary>
    /// The key-helper reminder: its collapsed circle, its card and the setup step that offers it.
    /// "Key helper" and "Key Helper" differ only in case, so both are needed for ordinal lookup to
    /// find either; here they map to the same Hebrew. It is last in Parts, so any key it shared
    /// with an earlier part would lose to that part's value.
    /// </summary>
    private static readonly Dictionary<string, string> ShortcutsReminder = new(StringComparer.Ordinal)
    {
        // The reminder window (the optional last step of the first setup)
        ["Key helper"] = "עזרת מקשים",
        ["Key shortcuts"] = "קיצורי דרך",
        ["Full screen"] = "מסך מלא",
        ["Region"] = "אזור",
        ["Selected text"] = "טקסט מסומן",
        ["Dictation (hold)"] = "הכתבה (להחזיק)",
        ["Fold into the circle"] = "לכווץ לעיגול",
        ["Click to see your shortcuts. Press and hold to move it."] = "לוחצים כדי לראות את הקיצורים. לחיצה ארוכה מזיזה אותו.",
        ["Hide the circle"] = "להסתיר את העיגול",
        ["Turn it back on from the LorvoLix icon in the notification area."] = "אפשר להחזיר אותו מהסמל של LorvoLix באזור ההודעות.",
        ["Key Helper"] = "עזרת מקשים",
        ["A small question mark that shows these shortcuts when you click it."] = "סימן שאלה קטן על המסך. לוחצים עליו ורואים את הקיצורים האלה.",
        ["Don't remember the shortcuts? A small question mark on the screen shows them whenever you click it."] =
            "לא זוכרים את הקיצורים? סימן שאלה קטן על המסך מראה אותם בכל פעם שלוחצים עליו.",
        ["Yes, show the key helper"] = "כן, להציג את עזרת המקשים",
        ["A small circle in the corner of the screen. Press and hold it to move it."] = "עיגול קטן בפינת המסך. לחיצה ארוכה עליו מזיזה אותו.",
        ["No, I remember the keys"] = "לא תודה, המקשים זכורים לי",
        ["The shortcuts are always in the LorvoLix menu in the notification area as well."] =
            "הקיצורים תמיד מופיעים גם בתפריט של LorvoLix באזור ההודעות.",
        ["Turn it on or off any time from the LorvoLix icon in the notification area, or in Settings ▸ Shortcuts."] =
            "אפשר להדליק ולכבות אותה בכל רגע מהסמל של LorvoLix באזור ההודעות, או בהגדרות ▸ קיצורי מקשים.",
        ["The Key helper's card, with your shortcuts"] = "הכרטיס של עזרת המקשים, עם הקיצורים שלכם",
    };

    /// <summary>The Subscribe window.</summary>
    private static readonly Dictionary<string, string> Subscription = new(StringComparer.Ordinal)
    {
        ["Subscription Required"] = "נדרש מנוי",
        ["LorvoLix needs an active subscription"] = "\u200FLorvoLix דורש מנוי פעיל",
        ["Subscribe…"] = "הצטרפות למנוי…",
        ["Sign In / Account"] = "התחברות / חשבון",
        ["Sign In"] = "התחברות",
        ["Sign in to continue"] = "התחברו כדי להמשיך",
        ["Already have an account?"] = "כבר יש לכם חשבון?",
        ["Sign in again with the same account, and your plan and balance come back. This window closes by itself."] =
            "התחברו שוב עם אותו חשבון, והמסלול והיתרה יחזרו. החלון ייסגר מעצמו.",
        ["Subscribe to Keep Reading…"] = "הצטרפות למנוי להמשך הקראה…",
    };

    /// <summary>
    /// Summarize: its progress and result text, the preview card's own labels, and the length picker.
    /// </summary>
    private static readonly Dictionary<string, string> Summary = new(StringComparer.Ordinal)
    {
        ["Summarize Selected Text"] = "סכם את הטקסט המסומן",
        ["Summarize selected text"] = "סיכום הטקסט המסומן",
        ["Summary"] = "סיכום",
        ["Writing the summary…"] = "כותב את הסיכום…",
        ["Reading a long text: part {0} of {1}…"] = "קורא טקסט ארוך: חלק {0} מתוך {1}…",
        ["Reading a long text…"] = "קורא טקסט ארוך…",
        ["Summary ready."] = "הסיכום מוכן.",
        ["The summary was cut short."] = "הסיכום נקטע לפני הסוף.",
        ["The summary is ready"] = "הסיכום מוכן",
        ["Card text"] = "הטקסט בכרטיס",
        ["Translation ready."] = "התרגום מוכן.",
        ["The original text."] = "הטקסט המקורי.",
        ["Original text"] = "הטקסט המקורי",
        ["Show original"] = "הצגת המקור",
        ["Show translation"] = "הצגת התרגום",
        ["Sign in to your account to summarize."] = "כדי לסכם צריך להתחבר לחשבון.",
        ["Not enough credits to summarize this text."] = "אין מספיק יתרה כדי לסכם את הטקסט הזה.",
        ["The selected text is too long to summarize."] = "הטקסט המסומן ארוך מדי לסיכום.",
        ["The summary failed. You were not charged."] = "הסיכום נכשל. לא חויבת.",
        ["The summary failed. Try again."] = "הסיכום נכשל. אפשר לנסות שוב.",
        ["The connection dropped. Check the internet and try again."] = "החיבור נותק. כדאי לבדוק את האינטרנט ולנסות שוב.",
        // The length picker.
        ["How short should the summary be?"] = "כמה לקצר?",
        ["Summary length"] = "אורך הסיכום",
        ["Very short"] = "קצר מאוד",
        ["Short"] = "קצר",
        ["General summary"] = "סיכום כללי",
        ["One or two sentences: the gist."] = "משפט או שניים: רק העיקר.",
        ["The main points only."] = "רק הנקודות החשובות.",
        ["The main points and their key details."] = "הנקודות החשובות והפרטים המרכזיים שלהן.",
        ["Every main idea, about a third of the text."] = "כל רעיון מרכזי, בערך שליש מאורך הטקסט.",
        ["Arrows to choose, Enter to summarize, Esc to cancel."] = "חצים לבחירה, Enter לסיכום, Esc לביטול.",
        ["Summarize"] = "סכם",
    };

    /// <summary>
    /// Language names, text-size labels and dialog buttons. "{0} pt" and "{0:0.0} pt" are distinct
    /// keys because their format items differ; the ".0" form, formatted with 12.5, gives one
    /// decimal place, and a lookup with the plain form never finds it. The Hebrew must keep ":0.0"
    /// to keep that rounding. "OK", "Cancel" and "Close" are plain words, so any part listed
    /// earlier that held them would override these values.
    /// </summary>
    private static readonly Dictionary<string, string> SystemWords = new(StringComparer.Ordinal)
    {
        // Language names
        ["Hebrew"] = "עברית",
        ["English"] = "אנגלית",
        ["Arabic"] = "ערבית",
        ["Spanish"] = "ספרדית",
        ["French"] = "צרפתית",
        ["German"] = "גרמנית",
        ["Russian"] = "רוסית",
        ["Italian"] = "איטלקית",
        ["Portuguese"] = "פורטוגזית",
        ["Chinese"] = "סינית",
        ["Japanese"] = "יפנית",
        ["Ukrainian"] = "אוקראינית",
        // Text sizes
        ["{0} pt"] = "{0} נק׳",
        ["{0:0.0} pt"] = "{0:0.0} נק׳",
        ["Small"] = "קטן",
        ["Medium"] = "בינוני",
        ["Large"] = "גדול",
        // Dialog buttons
        ["OK"] = "אישור",
        ["Cancel"] = "ביטול",
        ["Close"] = "סגירה",
    };

    /// <summary>
    /// Notification texts for the read-region and pause hints. "Read a region" is worded
    /// differently from the Menu entry "Read Region…", so each needs its own key, and neither
    /// shadows the other.
    /// </summary>
    private static readonly Dictionary<string, string> Toasts = new(StringComparer.Ordinal)
    {
        ["Read a region"] = "הקראת אזור",
        ["Pause / resume"] = "השהיה / המשך",
        ["All Shortcuts…"] = "כל הקיצורים…",
        ["Drag to choose the area to read"] = "גררו כדי לבחור את האזור להקראה",
    };

    /// <summary>The usage tour: its window, each step's lines and practice texts, and its offer
    /// and entry points.</summary>
    private static readonly Dictionary<string, string> Tour = new(StringComparer.Ordinal)
    {
        ["LorvoLix Tour"] = "מדריך קלי",
        ["LorvoLix reads aloud any text you select."] = "קלי מקריא בקול כל טקסט שתסמנו.",
        ["Tour progress"] = "ההתקדמות במדריך",
        ["Read the tour aloud"] = "המדריך מקריא לי",
        ["Let's start"] = "מתחילים",
        ["Show me again"] = "להראות לי שוב",
        ["Where to find LorvoLix"] = "איפה מוצאים את LorvoLix",
        ["It waits by the clock, in the corner of the screen. If its icon is not there, click the ^ arrow next to the clock. Click the icon to open LorvoLix and its settings."] =
            "היא מחכה ליד השעון, בפינת המסך. אם הסמל שלה לא שם, לחצו על החץ ^ שליד השעון. לחיצה על הסמל פותחת את LorvoLix ואת ההגדרות.",
        ["Paused. Press the same keys again to carry on."] = "נעצר. לחצו שוב על אותם מקשים כדי להמשיך.",
        ["Waiting for you to try…"] = "מחכה שתנסו…",
        ["It worked!"] = "עבד!",
        ["Practice page"] = "דף התרגול",
        ["Practice text"] = "טקסט לתרגול",
        ["Practicing on this text costs no credits."] = "התרגול על הטקסט הזה לא עולה קרדיטים.",
        // A shortcut another app has taken.
        ["Another app is using this shortcut, so it does nothing here. Change it in Settings, under Shortcuts."] =
            "אפליקציה אחרת משתמשת בקיצור הזה, ולכן הוא לא עושה כאן כלום. אפשר לשנות אותו בהגדרות, בקיצורי מקשים.",
        // The dictation lesson's setup: the microphone permission.
        ["Hear"] = "לשמוע",
        ["From the screen"] = "מהמסך",
        ["Write"] = "לכתוב",
        ["Microphone"] = "מיקרופון",
        ["First, allow {0}."] = "קודם צריך לאשר: {0}.",
        ["Dictation needs to hear you."] = "כדי להכתיב, קלי צריך לשמוע אתכם.",
        ["This step carries on by itself once it's allowed."] = "השלב ימשיך לבד אחרי האישור.",
        ["Welcome to the LorvoLix tour"] = "ברוכים הבאים למדריך של קלי",
        ["In about ten minutes you'll try everything LorvoLix does."] = "בעשר דקות בערך תנסו כל דבר שקלי יודע לעשות.",
        ["Every step waits for you. You can skip any of them."] = "כל שלב מחכה לכם. אפשר לדלג על כל אחד.",
        ["The tour reads itself aloud. Turn it off at the bottom of the window."] = "המדריך מקריא את עצמו. אפשר לכבות את זה בתחתית החלון.",
        ["Press"] = "לחצו",
        ["Press the keys shown on the screen."] = "לחצו על המקשים שמופיעים במסך.",
        ["To pause, press the keys shown on the screen."] = "כדי לעצור, לחצו על המקשים שמופיעים במסך.",
        ["Hold the keys shown on the screen, speak, and let go."] = "החזיקו את המקשים שמופיעים במסך, דברו ושחררו.",
        ["Saved. Every reading will use it."] = "נשמר. כל הקראה תשתמש בזה.",
        ["Listen"] = "האזנה",
        ["LorvoLix reads any text you select"] = "קלי מקריא כל טקסט שתסמנו",
        ["It works in websites, documents and email. In any app."] = "זה עובד באתרים, במסמכים ובמיילים. בכל אפליקציה.",
        ["Select the sentence on the page."] = "סמנו את המשפט שבדף.",
        ["Great, it worked! It works the same in any app."] = "מעולה, עבד! ככה זה עובד בכל אפליקציה.",
        ["Drag across the sentence with the mouse."] = "גררו עם העכבר על המשפט.",
        ["Pause and carry on"] = "עוצרים וממשיכים",
        ["Need a moment? Stop the voice and carry on from the same word."] = "צריכים רגע? עוצרים את הקול וממשיכים מאותה מילה.",
        ["Start the reading with the button on the page."] = "התחילו את ההקראה עם הכפתור שבדף.",
        ["To pause, press"] = "כדי לעצור, לחצו",
        ["Press it again to carry on."] = "לחצו שוב כדי להמשיך.",
        ["Exactly. The voice waits for you."] = "בדיוק. הקול מחכה לכם.",
        ["Start reading"] = "התחלת הקראה",
        ["Reading is easier when you can stop and think. Pause the voice whenever you like, and carry on from the same word. Nothing is lost."] =
            "קל יותר לקרוא כשאפשר לעצור ולחשוב. עוצרים את הקול מתי שרוצים, וממשיכים מאותה מילה. שום דבר לא הולך לאיבוד.",
        ["Follow the highlighted word"] = "עוקבים אחרי המילה הצבועה",
        ["While LorvoLix reads, the word being read lights up."] = "בזמן שקלי מקריא, המילה שנקראת נצבעת.",
        ["Pick the color that's easiest for you."] = "בחרו את הצבע שהכי נוח לכם.",
        ["Press Listen on the page."] = "לחצו על ”האזנה” שבדף.",
        ["Choose a color."] = "בחרו צבע.",
        ["Each word lights up as it is read, so your eyes always know where to look."] =
            "כל מילה נצבעת בזמן שהיא נקראת, וכך העיניים תמיד יודעות לאן להסתכל.",
        ["Read the whole screen"] = "קוראים את כל המסך",
        ["No text to select? A picture, a scan or a locked page?"] = "אין טקסט לסמן? תמונה, סריקה או דף נעול?",
        ["LorvoLix reads whatever is on the screen."] = "קלי קורא את כל מה שרואים על המסך.",
        ["LorvoLix is reading the screen. Stop it with the pause shortcut."] = "קלי קורא את המסך. אפשר לעצור עם קיצור ההשהיה.",
        ["The library opens at eight"] = "הספרייה נפתחת בשמונה",
        ["This week you can borrow new books, and on Friday there is a story hour for children."] =
            "השבוע אפשר לשאול ספרים חדשים, וביום שישי יש שעת סיפור לילדים.",
        ["Read just one part"] = "קוראים רק חלק אחד",
        ["Only want one paragraph? Draw a frame around it."] = "רוצים רק פסקה אחת? מסמנים מסגרת סביבה.",
        ["Drag a frame around the card on the page."] = "גררו מסגרת סביב הכרטיס שבדף.",
        ["Exactly. Only what's inside the frame is read."] = "בדיוק. נקרא רק מה שבתוך המסגרת.",
        ["Only this card is read. The text around it stays quiet."] = "רק הכרטיס הזה נקרא. מה שמסביב נשאר בשקט.",
        ["This line is outside the frame, so it is not read."] = "השורה הזו מחוץ למסגרת, ולכן היא לא נקראת.",
        ["Translate part of the screen"] = "מתרגמים חלק מהמסך",
        ["Text in another language? LorvoLix translates it and reads it to you."] = "טקסט בשפה אחרת? קלי מתרגם אותו ומקריא לכם.",
        ["Drag a frame around the paragraph in the other language."] = "גררו מסגרת סביב הפסקה בשפה האחרת.",
        ["Here is the translation. You choose its language in Settings."] = "הנה התרגום. את שפת התרגום בוחרים בהגדרות.",
        ["The translation is read aloud and shown in a card."] = "התרגום מוקרא בקול ומופיע בכרטיס.",
        ["Speak instead of typing"] = "מדברים במקום להקליד",
        ["Hold the keys, say a sentence, and let go."] = "מחזיקים את המקשים, אומרים משפט ומשחררים.",
        ["The text is typed where the cursor is."] = "הטקסט מוקלד איפה שהסמן נמצא.",
        ["Click in the box on the page."] = "לחצו בתוך התיבה שבדף.",
        ["You wrote without typing. It works in any app."] = "כתבתם בלי להקליד. זה עובד בכל אפליקציה.",
        ["Click here, then hold the keys and speak."] = "לחצו כאן, ואז החזיקו את המקשים ודברו.",
        ["Dictation works on this PC, even without internet."] = "ההכתבה עובדת על המחשב, גם בלי אינטרנט.",
        ["Fix spelling mistakes"] = "מתקנים שגיאות כתיב",
        ["LorvoLix finds the mistakes and shows you every change."] = "קלי מוצא את השגיאות ומראה לכם כל שינוי.",
        ["Nothing changes until you choose."] = "שום דבר לא משתנה עד שתבחרו.",
        ["Select the paragraph with the mistakes."] = "סמנו את הפסקה עם השגיאות.",
        ["Yesterday I went to the libary and red a realy intresting book about space."] =
            "אתמול הלחתי לספריה וקראתי ספר מענין מאוד על החלל.",
        ["Yesterday I went to the library and read a really interesting book about space."] =
            "אתמול הלכתי לספרייה וקראתי ספר מעניין מאוד על החלל.",
        ["Get the main points"] = "מקבלים את העיקר",
        ["A long text? LorvoLix summarizes it and reads the summary to you."] = "טקסט ארוך? קלי מסכם אותו ומקריא לכם את הסיכום.",
        ["You choose how short."] = "אתם בוחרים כמה קצר.",
        ["Select the article on the page."] = "סמנו את הכתבה שבדף.",
        ["Choose a length."] = "בחרו אורך.",
        ["That's the summary. You can hear it again from the card."] = "זה הסיכום. אפשר לשמוע אותו שוב מהכרטיס.",
        ["Why we need bees"] = "למה אנחנו צריכים דבורים",
        ["Bees do much more than make honey. As they move from flower to flower, they carry pollen that helps plants make fruit and seeds. About a third of the food we eat depends on this work. In recent years there are fewer bees, because of pesticides, disease and the loss of wild flowers. Farmers and cities are now planting flowers along roads and on roofs, and using fewer chemicals, to help the bees come back."] =
            "דבורים עושות הרבה יותר מדבש. כשהן עוברות מפרח לפרח, הן מעבירות אבקה שעוזרת לצמחים ליצור פירות וזרעים. בערך שליש מהאוכל שלנו תלוי בעבודה הזו. בשנים האחרונות יש פחות דבורים, בגלל חומרי הדברה, מחלות והיעלמות של פרחי בר. חקלאים וערים שותלים עכשיו פרחים לאורך כבישים ועל גגות, ומשתמשים בפחות חומרים כימיים, כדי לעזור לדבורים לחזור.",
        ["Bees pollinate the plants we eat, and there are fewer of them, so people are helping them come back."] =
            "דבורים מאביקות את הצמחים שאנחנו אוכלים, ויש מהן פחות, ולכן עוזרים להן לחזור.",
        ["Bees carry pollen that helps plants make fruit. A third of our food depends on them. There are fewer bees now, so people are planting flowers and using fewer chemicals."] =
            "דבורים מעבירות אבקה שעוזרת לצמחים ליצור פירות. שליש מהאוכל שלנו תלוי בהן. היום יש פחות דבורים, ולכן שותלים פרחים ומשתמשים בפחות חומרים כימיים.",
        ["Bees do more than make honey: they carry pollen that lets plants make fruit and seeds, and about a third of our food depends on it. Pesticides, disease and fewer wild flowers have cut their numbers. Farmers and cities are planting flowers and using fewer chemicals to bring them back."] =
            "דבורים עושות יותר מדבש: הן מעבירות אבקה שמאפשרת לצמחים ליצור פירות וזרעים, ובערך שליש מהאוכל שלנו תלוי בזה. חומרי הדברה, מחלות ומיעוט פרחי בר הקטינו את מספרן. חקלאים וערים שותלים פרחים ומשתמשים בפחות חומרים כימיים כדי להחזיר אותן.",
        ["Open a whole document"] = "פותחים מסמך שלם",
        ["Files, books and scans open in LorvoLix's own window."] = "קבצים, ספרים וסריקות נפתחים בחלון של קלי.",
        ["The page moves along with the voice."] = "הדף מתקדם יחד עם הקול.",
        ["Open the sample document."] = "פתחו את מסמך הדוגמה.",
        ["Click any word to read from there."] = "לחצו על מילה כדי לקרוא ממנה והלאה.",
        ["That's the document window. Open your own files from the LorvoLix icon in the notification area."] =
            "זה חלון המסמך. את הקבצים שלכם פותחים מהסמל של קלי באזור ההודעות.",
        // The document lesson's button, the window it opens, and the paragraph it opens on.
        ["Open the sample document"] = "פתיחת מסמך הדוגמה",
        ["LorvoLix sample document"] = "מסמך דוגמה של קלי",
        ["A short guide to listening"] = "מדריך קצר להאזנה",
        ["This is a sample document. LorvoLix opened it in its own window, and it reads it to you."] =
            "זה מסמך לדוגמה. קלי פתח אותו בחלון משלו, והוא מקריא אותו לכם.",
        ["Watch the page: the word being read is highlighted, and the page turns by itself."] =
            "הסתכלו על הדף: המילה שנקראת צבועה, והדף מתקדם לבד.",
        ["Click any word, and the reading jumps there."] = "לחצו על מילה, וההקראה תקפוץ אליה.",
        ["Your own files open the same way: PDF, Word, EPUB books, and even scanned pages."] =
            "גם הקבצים שלכם נפתחים כך: מסמכים, ספרים, ואפילו דפים סרוקים.",
        // The settings lesson
        ["Pick a voice and a speed"] = "בוחרים קול ומהירות",
        ["Faster, slower, another voice. Whatever is easiest to listen to."] = "מהר יותר, לאט יותר, קול אחר. מה שהכי נוח לשמוע.",
        ["Change the speed or the voice."] = "שנו את המהירות או את הקול.",
        ["Listen to the difference."] = "הקשיבו להבדל.",
        ["Cloud voices cost credits. The voices on this PC are free."] = "קולות הענן עולים קרדיטים. הקולות שעל המחשב חינמיים.",
        ["Turn a book into an audiobook"] = "הופכים ספר לאודיו-בוק",
        ["Any document or book becomes an audio file. Listen on the way, on a walk, or before sleep."] =
            "כל מסמך או ספר הופך לקובץ שמע. שומעים בדרך, בהליכה או לפני השינה.",
        ["Open the library from the LorvoLix icon in the notification area."] = "פותחים את הספרייה מהסמל של קלי באזור ההודעות.",
        ["Press “Convert a file to audiobook”, or drag a file onto the library."] = "לוחצים על „המרת קובץ לאודיו‑בוק”, או גוררים קובץ לספרייה.",
        ["LorvoLix records it in the background. You can keep working."] = "קלי מקליט אותו ברקע, ואפשר להמשיך לעבוד.",
        ["When it's ready, the book waits on the shelf. Press it to listen."] = "כשהוא מוכן, הספר מחכה על המדף. לוחצים עליו כדי לשמוע.",
        ["A long book in a cloud voice uses credits. LorvoLix says how many before it starts."] =
            "ספר ארוך בקול ענן משתמש בקרדיטים. קלי אומר כמה לפני שהוא מתחיל.",
        ["You're ready to hear the world."] = "אתם מוכנים לשמוע את העולם.",
        ["If you'd like a refresher, or to change one of your shortcuts, you can do it on this screen."] =
            "אם אתם רוצים רענון או להחליף את אחד מקיצורי הדרך, תוכלו לעשות את זה במסך הזה.",
        ["Start the tour again"] = "להתחיל את המדריך מחדש",
        ["Now press “Replace” in the card."] = "עכשיו לחצו על „החלפה” בכרטיס.",
        ["Done. The fixed sentence took the place of the old one."] = "מעולה. המשפט המתוקן נכנס במקום הישן.",
        ["You've finished the tour"] = "סיימתם את המדריך",
        // The tour's entry points and its pre-start screen.
        ["Usage tour"] = "מדריך שימוש",
        ["Usage Tour…"] = "מדריך שימוש…",
        ["Try every action yourself, step by step. About ten minutes."] = "מנסים כל פעולה בעצמכם, צעד אחר צעד. כעשר דקות.",
        ["Open the Tour"] = "פתיחת המדריך",
        ["Open the Tour…"] = "פתיחת המדריך…",
        ["Interactive tour"] = "מדריך אינטראקטיבי",
        ["Try reading, summarizing, dictating and more, step by step."] =
            "מנסים הקראה, סיכום, הכתבה ועוד, צעד אחר צעד.",
        ["Start the tour"] = "התחלת המדריך",
        ["Writing tools"] = "כלי כתיבה",
        ["Before you start"] = "רגע לפני שמתחילים",
        ["A short tour shows you how to use everything. You try each action yourself. It takes about ten minutes."] =
            "מדריך קצר יראה לכם איך משתמשים בכל דבר. תנסו כל פעולה בעצמכם. זה לוקח כעשר דקות.",
        ["Continue without the tour"] = "להמשיך בלי המדריך",
        ["You can open it any time from the LorvoLix icon in the notification area."] =
            "אפשר לפתוח אותו בכל רגע מהסמל של קלי באזור ההודעות.",
        ["Skip"] = "דילוג",
        ["Hold, speak, release:"] = "מחזיקים, מדברים ומשחררים:",
        ["Open Windows Settings…"] = "פתיחת הגדרות ווינדוס…",
    };

    /// <summary>The free trial: its remaining time and premium-voice words, its start and end
    /// windows, and the reasons a trial can't start.</summary>
    private static readonly Dictionary<string, string> Trial = new(StringComparer.Ordinal)
    {
        ["1 day"] = "יום אחד",
        ["2 days"] = "יומיים",
        ["{0} days"] = "{0} ימים",
        ["1 hour"] = "שעה אחת",
        ["2 hours"] = "שעתיים",
        ["Free trial: {0} left"] = "ניסיון חינם: עוד {0}",
        ["Free trial ended"] = "תקופת הניסיון הסתיימה",
        ["{0} and {1}"] = "{0} ו־{1}",
        ["1 minute"] = "דקה אחת",
        ["About {0} words left in the premium voice"] = "נותרו כ־{0} מילים בקול הפרימיום",
        ["The premium-voice words are used up. Reading goes on with the on-device voice until the trial ends."] =
            "המילים בקול הפרימיום נגמרו. ההקראה ממשיכה בקול שבמכשיר עד סוף הניסיון.",
        ["Subscribe now and the words you have left stay with you."] = "הצטרפו עכשיו, והמילים שנשארו לכם יישמרו.",
        ["You will need to sign in again to read. Your free trial stays on your account."] =
            "תצטרכו להתחבר מחדש כדי להקריא. תקופת הניסיון נשמרת בחשבון שלכם.",
        ["{0} · Choose a Plan…"] = "{0} · בחירת מסלול…",
        ["Free trial"] = "ניסיון חינם",
        ["Everything in LorvoLix is open until {0}, including about {1} words in the premium voice. No card, and nothing renews by itself."] =
            "הכול ב‑LorvoLix פתוח עד {0}, כולל כ־{1} מילים בקול הפרימיום. בלי כרטיס, ושום דבר לא מתחדש מעצמו.",
        ["About {0} premium-voice words are left in your free trial."] = "נותרו בניסיון החינמי כ־{0} מילים בקול הפרימיום.",
        ["This reading is longer than the premium-voice words left in your free trial. The premium voice will stop partway and the rest is read by the on-device voice. Choose a plan on the website, or switch to the free on-device voice in Settings."] =
            "ההקראה הזו ארוכה מהמילים בקול הפרימיום שנותרו בניסיון החינמי. קול הפרימיום ייעצר באמצע והשאר יוקרא בקול שבמכשיר. אפשר לבחור מסלול באתר, או לעבור בהגדרות לקול שבמכשיר, שהוא חינמי.",
        ["Your free trial's premium-voice words ran out partway through, so nothing was saved. Choose a plan on the website, or export with the on-device voice, which is free."] =
            "המילים בקול הפרימיום שנותרו בניסיון נגמרו באמצע, ולכן לא נשמר דבר. אפשר לבחור מסלול באתר, או לייצא עם הקול שבמכשיר, שהוא חינמי.",
        ["Your free trial has started"] = "תקופת הניסיון שלכם התחילה",
        ["Free Trial Ended"] = "תקופת הניסיון הסתיימה",
        ["Your free trial has ended"] = "תקופת הניסיון שלכם הסתיימה",
        ["Your subscription unlocks"] = "המנוי פותח לכם",
        ["Reading your screen aloud"] = "הקראה בקול של מה שעל המסך",
        ["Translation and nikud"] = "תרגום וניקוד",
        ["The dyslexia reading pane"] = "חלונית הקריאה לדיסלקציה",
        ["Premium Hebrew voices"] = "קולות פרימיום בעברית",
        ["Documents and saving a reading as audio come with the higher plans."] = "מסמכים ושמירת הקראה כקובץ שמע נכללים במסלולים הגבוהים.",
        ["Already subscribed?"] = "כבר יש לכם מנוי?",
        ["Sign in with that account and press “Activate”. This window closes by itself."] =
            "התחברו עם אותו חשבון ולחצו על „הפעלת המנוי”. החלון הזה ייסגר מעצמו.",
        ["New here?"] = "חדשים כאן?",
        ["Subscribe on our website. It takes a minute."] = "הירשמו באתר שלנו. זה לוקח דקה.",
        ["Once a paid subscription is active, LorvoLix keeps working for 14 days without an internet connection."] =
            "אחרי שמנוי בתשלום פעיל, LorvoLix ממשיך לעבוד 14 יום גם בלי חיבור לאינטרנט.",
        ["3 days free"] = "3 ימים חינם",
        ["{0} days free"] = "{0} ימים חינם",
        ["Create an account or sign in, here in the app, and your free trial starts right away: everything in the Extended plan, plus up to {0} words in the premium voice. No credit card. One free trial per person."] =
            "פותחים חשבון או מתחברים, כאן באפליקציה, והניסיון החינמי מתחיל מיד: כל מה שבמסלול המורחב, ועוד עד {0} מילים בקול הפרימיום. בלי כרטיס אשראי. תקופת ניסיון אחת לכל אדם.",
        ["Start Free Trial…"] = "התחלת ניסיון חינם…",
        ["Choose a Plan…"] = "בחירת מסלול…",
        ["Thank you for trying LorvoLix. Reading is closed until you choose a plan, and premium-voice words left over from the trial don't carry over."] =
            "תודה שניסיתם את LorvoLix. ההקראה סגורה עד שתבחרו מסלול, ומילים בקול הפרימיום שנשארו מהניסיון לא עוברות הלאה.",
        ["Already chose a plan?"] = "כבר בחרתם מסלול?",
        ["Press “I've subscribed, check again”. This window closes by itself."] = "לחצו על „נרשמתי, בדקו שוב”. החלון ייסגר מעצמו.",
        ["The free trial has already been used. To keep reading, choose a plan on the website."] =
            "כבר נעשה שימוש בניסיון החינמי. כדי להמשיך לקרוא, בחרו מסלול באתר.",
        ["The free trial is for new accounts. To keep reading, choose a plan on the website."] =
            "הניסיון החינמי מיועד לחשבונות חדשים. כדי להמשיך לקרוא, בחרו מסלול באתר.",
        ["No more free trials can start today. Try again tomorrow, or choose a plan on the website."] =
            "היום כבר אי אפשר להתחיל ניסיונות חינם נוספים. נסו שוב מחר, או בחרו מסלול באתר.",
        ["Confirm your email address first (we sent you a link), then check again."] =
            "קודם צריך לאשר את כתובת הדוא״ל (שלחנו לכם קישור), ואז לבדוק שוב.",
        ["The free trial needs a permanent email address. Sign in with another address, or choose a plan on the website."] =
            "הניסיון החינמי דורש כתובת דוא״ל קבועה. התחברו עם כתובת אחרת, או בחרו מסלול באתר.",
        ["If you have already used the free trial, you can choose a plan on the website."] =
            "אם כבר השתמשתם בניסיון החינמי, אפשר לבחור מסלול באתר.",
        ["There's no active subscription on this account yet. If you have just paid, wait a minute and check again."] =
            "עדיין אין מנוי פעיל בחשבון הזה. אם התשלום בוצע הרגע, כדאי לחכות דקה ולבדוק שוב.",
        ["The free trial's premium-voice words are used up. Choose another voice in Settings, or choose a plan on the website."] =
            "המילים בקול הפרימיום של הניסיון החינם נגמרו. אפשר לבחור קול אחר בהגדרות, או לבחור מסלול באתר.",
    };

    /// <summary>Software updates: the Settings section, the offer window, the download and its outcomes.</summary>
    private static readonly Dictionary<string, string> Updates = new(StringComparer.Ordinal)
    {
        ["Check for Updates…"] = "בדיקת עדכונים…",
        ["Updates"] = "עדכונים",
        ["Check for updates automatically"] = "בדיקת עדכונים אוטומטית",
        ["Check Now"] = "בדוק עכשיו",
        ["Last checked: {0}"] = "\u200Fנבדק לאחרונה: {0}",
        ["Last checked: never"] = "נבדק לאחרונה: אף פעם",
        ["LorvoLix checks once a day and never installs anything without asking. When you accept one it installs and reopens on the new version, never during a reading. Your settings, your library and your subscription are kept."] =
            "\u200FLorvoLix בודק פעם ביום ולעולם לא מתקין דבר בלי לשאול. כשמאשרים עדכון הוא מותקן והתוכנה נפתחת מחדש בגרסה החדשה, אף פעם לא באמצע הקראה. ההגדרות, הספרייה והמינוי שלך נשמרים.",
        ["Software Update"] = "עדכון תוכנה",
        ["A new version of LorvoLix is available"] = "\u200Fיש גרסה חדשה של LorvoLix",
        ["You have {0}. Version {1} is available."] = "\u200Fאצלך מותקנת {0}. זמינה כעת גרסה {1}.",
        ["What's new"] = "מה חדש",
        ["It will be downloaded now, and then LorvoLix closes and reopens on the new version, never in the middle of a reading. Your settings, your library and your subscription stay exactly as they are, and there is nothing to sign in to again."] =
            "\u200Fהגרסה תורד עכשיו, ואז LorvoLix ייסגר וייפתח מחדש בגרסה החדשה, אף פעם לא באמצע הקראה. ההגדרות, הספרייה והמינוי שלך נשארים בדיוק כפי שהם, ואין צורך להתחבר מחדש.",
        ["Install and Restart"] = "התקן והפעל מחדש",
        ["Later"] = "אחר כך",
        ["What's New"] = "מה חדש",
        ["LorvoLix has been updated to {0}"] = "\u200FLorvoLix עודכן לגרסה {0}",
        ["LorvoLix is up to date."] = "\u200FLorvoLix מעודכן.",
        ["Could not check for updates right now."] = "לא ניתן לבדוק עדכונים כרגע.",
        ["A new version of LorvoLix is available, but it needs a newer version of Windows."] =
            "\u200Fיש גרסה חדשה של LorvoLix, אבל היא דורשת גרסה חדשה יותר של Windows.",
        ["Downloading the update…"] = "מוריד את העדכון…",
        ["Version {0}"] = "\u200Fגרסה {0}",
        ["Download progress"] = "התקדמות ההורדה",
        ["{0} MB of {1} MB"] = "\u200F{0} מ״ב מתוך {1} מ״ב",
        ["You can keep reading while it downloads. LorvoLix reopens on the new version when it finishes, or waits for your reading to end first."] =
            "\u200Fאפשר להמשיך לקרוא בזמן ההורדה. בסיומה LorvoLix ייפתח מחדש בגרסה החדשה, או ימתין תחילה לסיום ההקראה.",
        ["Download cancelled. LorvoLix will continue it from where it stopped next time."] =
            "\u200Fההורדה בוטלה. בפעם הבאה LorvoLix ימשיך מהנקודה שבה עצר.",
        ["The update is already downloading."] = "העדכון כבר בהורדה.",
        ["The update is ready and will be installed when you quit LorvoLix."] = "\u200Fהעדכון מוכן ויותקן ביציאה מ‑LorvoLix.",
        ["An update is available. LorvoLix will offer it when the reading finishes."] = "\u200Fיש עדכון זמין. LorvoLix יציע אותו בסיום ההקראה.",
        ["The downloaded update did not pass its integrity check and was discarded."] = "העדכון שהורד לא עבר את בדיקת התקינות ונמחק.",
        ["The update could not be downloaded. LorvoLix will try again later."] = "\u200Fלא ניתן היה להוריד את העדכון. LorvoLix ינסה שוב מאוחר יותר.",
    };

    /// <summary>Descriptions of the individual voices.</summary>
    private static readonly Dictionary<string, string> Voices = new(StringComparer.Ordinal)
    {
        ["Natural Hebrew female voice, warm and calm"] = "קול נשי טבעי, חם ורגוע",
        ["Natural Hebrew male voice, clear and even"] = "קול גברי טבעי, ברור ומאוזן",
        ["Steady male voice, like a newsreader"] = "קול גברי יציב, כמו קריין חדשות",
        ["Deep, relaxed male voice"] = "קול גברי עמוק ורגוע",
        ["Friendly, lively male voice"] = "קול גברי ידידותי ומלא חיים",
        ["Calm female voice, good for long texts"] = "קול נשי רגוע, טוב לטקסטים ארוכים",
        ["Soft, gentle female voice"] = "קול נשי רך ועדין",
        ["Warm female voice, good for stories"] = "קול נשי חם, טוב לסיפורים",
        ["Young, bright female voice"] = "קול נשי צעיר ובהיר",
        ["Confident, crisp female voice"] = "קול נשי בטוח וחד",
        ["American English, natural female voice"] = "אנגלית אמריקאית, קול נשי טבעי",
        ["American English, relaxed male voice"] = "אנגלית אמריקאית, קול גברי נינוח",
        ["British English, natural female voice"] = "אנגלית בריטית, קול נשי טבעי",
        ["British English, natural male voice"] = "אנגלית בריטית, קול גברי טבעי",
        ["Clear, steady male voice, built into your PC"] = "קול גברי ברור ויציב, מובנה במחשב",
        ["American English, clear male voice"] = "אנגלית אמריקאית, קול גברי ברור",
        ["American English, calm female voice"] = "אנגלית אמריקאית, קול נשי רגוע",
        ["American English, warm male voice"] = "אנגלית אמריקאית, קול גברי חם",
        ["British English, bright female voice"] = "אנגלית בריטית, קול נשי בהיר",
        ["British English, calm male voice"] = "אנגלית בריטית, קול גברי רגוע",
        ["British English, mature female voice"] = "אנגלית בריטית, קול נשי בוגר",
        ["Australian English, calm female voice"] = "אנגלית אוסטרלית, קול נשי רגוע",
        ["Australian English, friendly male voice"] = "אנגלית אוסטרלית, קול גברי ידידותי",
        ["Canadian English, female voice"] = "אנגלית קנדית, קול נשי",
        ["Canadian English, male voice"] = "אנגלית קנדית, קול גברי",
        ["Indian English, female voice"] = "אנגלית הודית, קול נשי",
        ["Indian English, male voice"] = "אנגלית הודית, קול גברי",
        ["Irish English, male voice"] = "אנגלית אירית, קול גברי",
        ["Hebrew and English"] = "עברית ואנגלית",
        ["{0}, female voice"] = "{0}, קול נשי",
        ["{0}, male voice"] = "{0}, קול גברי",
        ["Effects voice, {0}"] = "קול אפקטים, {0}",
    };
}
