/*
 * Holds every user-facing UI string in English and Arabic and returns whichever matches the
 * current language, along with the matching language code and flow direction. Views bind to the
 * read-only string properties, and each getter picks its text through T on every read, so nothing
 * is cached. Setting IsArabic raises a single change notification that makes every binding
 * re-read. This switches text and right-to-left layout at once without rebuilding any view.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace TorrentClipper.App.Services;

public sealed class AppLocalization : INotifyPropertyChanged
{
    /// <summary>
    /// Raised only from the IsArabic setter.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _isArabic;
    /// <summary>
    /// The only mutable state; English is the default because the field starts false. Assigning the
    /// current value returns early, so no refresh fires.
    /// </summary>
    public bool IsArabic
    {
        get => _isArabic;
        set
        {
            if (_isArabic == value) return;
            _isArabic = value;
            // An empty property name tells WPF that every property of this object changed, so all
            // string, LanguageCode and AppFlowDirection bindings refresh from this one event.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }

    /// <summary>
    /// Derived from the same flag as every string, so only these two codes are ever produced.
    /// </summary>
    public string LanguageCode => _isArabic ? "ar" : "en";
    /// <summary>
    /// Arabic flips to right-to-left; views bound to this mirror their layout when the language
    /// toggles.
    /// </summary>
    public FlowDirection AppFlowDirection => _isArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>
    /// Returns the English or the Arabic argument according to the flag. Both texts are passed on
    /// every call, so adding a string needs only a new property with its two translations.
    /// </summary>
    private string T(string en, string ar) => _isArabic ? ar : en;

    // Navigation
    public string NavPlayer => T("Player", "المشغّل");
    /// <summary>
    /// Navigation labels; each is a plain English/Arabic pair passed to T, like every property that
    /// follows.
    /// </summary>
    public string NavQueue => T("Batch queue", "طابور القص");
    public string NavDoctor => T("Network doctor", "فحص الشبكة");
    public string NavCache => T("Cache", "الكاش");
    public string NavSettings => T("Settings", "الإعدادات");

    // Topbar
    public string OpenTorrent => T("Open .torrent", "فتح ملف .torrent");
    /// <summary>
    /// Top bar labels for the two ways of loading a torrent and for cancelling.
    /// </summary>
    public string OpenMagnet => T("Open magnet", "فتح رابط Magnet");
    public string Cancel => T("Cancel", "إلغاء");

    // Player page placeholders
    public string IdleTitle => T("Press play to start streaming from the playhead.", "اضغط تشغيل للبدء من مكان المؤشر.");
    /// <summary>
    /// Idle text shown before playback; it states that nothing downloads until play or a clip
    /// download is requested.
    /// </summary>
    public string IdleSub => T("Nothing downloads until you press play or download a clip. Drop a .torrent file here anytime.", "لن يتم تحميل أي شيء حتى تضغط تشغيل أو تحميل لقطة. يمكنك سحب ملف .torrent وإفلاته هنا.");
    public string WelcomeStep1 => T("1. Drop .torrent or Magnet", "1. اسحب ملف .torrent أو Magnet");
    public string WelcomeStep2 => T("2. Jump to any minute", "2. اقفز لأي دقيقة في الشريط");
    public string WelcomeStep3 => T("3. Press I & O to clip", "3. اضغط I و O وقص اللقطة");
    public string DownloadUpdate => T("Download Update", "تحميل التحديث");
    public string ClearCacheItem => T("Clear", "حذف");
    /// <summary>
    /// Both versions say the port change applies on the next restart, so this text should change
    /// together with that behaviour.
    /// </summary>
    public string ListenPortDesc => T("Forward this port on your router for incoming peers (applied on next restart).", "افتح هذا المنفذ في الراوتر لاستقبال اتصالات أسرع (يُطبّق عند إعادة التشغيل).");

    // Support & Contact section
    public string SupportSectionTitle => T("Support & Contact", "الدعم الفني والتواصل");
    /// <summary>
    /// Split over lines only for length; T still receives exactly one English and one Arabic
    /// string.
    /// </summary>
    public string SupportSectionDesc => T(
        "Need help, found a bug, or want to subscribe via InstaPay? Message our Telegram bot.",
        "محتاج مساعدة أو واجهت مشكلة أو عايز تشترك بـ InstaPay؟ تواصل معنا عبر بوت تيليجرام.");
    /// <summary>
    /// The bot handle appears verbatim in both languages, so changing it means editing both
    /// strings.
    /// </summary>
    public string OpenSupportButton => T("Open Support Bot (@ExampleSupportBot)", "فتح بوت الدعم (@ExampleSupportBot)");

    public string BufferingSub => T("Downloading pieces at the playhead...", "جاري تحميل القطع عند مكان المؤشر...");

    // Player buttons
    public string Play => T("Play", "تشغيل");
    public string Pause => T("Pause", "إيقاف مؤقت");
    public string Playhead => T("Playhead", "المؤشر");
    public string Go => T("Go", "انتقال");
    public string Audio => T("Audio", "الصوت");
    public string Fullscreen => T("Fullscreen", "ملء الشاشة");
    public string Snapshot => T("Snapshot (S)", "لقطة شاشة (S)");
    public string DetectHighlights => T("Highlights", "كشف الأهداف");
    public string OpenFolder => T("Open folder", "فتح المجلد");
    public string ExitFullscreen => T("Exit Fullscreen (Esc)", "خروج من ملء الشاشة (Esc)");
    /// <summary>
    /// Keys are listed in one line separated by middle dots; the Arabic version keeps the Latin key
    /// letters so they match the physical keys.
    /// </summary>
    public string ShortcutsHint => T("Shortcuts: Space Play/Pause · ←/→ ±10s · I Start · O End · S Snapshot · F Fullscreen", "اختصارات: Space تشغيل/إيقاف · الأسهم ±10ث · I البداية · O النهاية · S صورة · F ملء الشاشة");

    // Legends & Labels
    public string LegendDownloaded => T("Downloaded", "تم تحميله");
    public string LegendNeeded => T("Needed now", "مطلوب الآن");
    public string LegendNotDownloaded => T("Not downloaded", "لم يُحمّل");
    public string StartLabel => T("Start", "البداية");
    public string EndLabel => T("End", "النهاية");
    public string AtPlayhead => T("At playhead", "عند المؤشر");
    public string ModeLabel => T("Mode", "الوضع");
    public string ModeOriginal => T("Original quality", "الجودة الأصلية");
    public string ModeFrameAccurate => T("Frame-accurate", "قص دقيق للفريم");
    public string ModeEditorMp4 => T("Editor MP4 (Premiere/CapCut)", "جاهز للمونتاج MP4");
    
    // Clip Controls
    public string AddToQueue => T("Add to queue", "إضافة للطابور");
    public string DownloadClip => T("Download clip", "تحميل اللقطة");
    public string CancelDownload => T("Cancel download", "إلغاء التحميل");

    // Status display
    public string StatusHeader => T("Status", "الحالة");
    public string DownloadSpeed => T("Download speed", "سرعة التحميل");
    public string Last60s => T("last 60 s", "آخر 60 ثانية");
    public string TorrentSize => T("Torrent size", "حجم التورنت");
    public string Downloaded => T("Downloaded", "تم تحميله");
    public string PeersConnected => T("Peers connected", "المتصلين الآن");
    public string PlaybackBuffer => T("Playback buffer", "مخزون التشغيل");
    public string ClipSizeRequired => T("Clip size required", "حجم اللقطة المطلوب");
    public string StillNeeded => T("Still needed", "المتبقي للتحميل");
    public string Eta => T("ETA", "الوقت المتبقي");

    // Queue page
    public string QueueTitle => T("Batch queue", "طابور القص التلقائي");
    /// <summary>
    /// Queue subtitle; it describes sequential running, persistence across restarts and resuming
    /// from cached pieces.
    /// </summary>
    public string QueueSubtitle => T("Runs sequentially unattended. Persists as JSON, survives restarts, and resumes from cached pieces.", "يعمل بالترتيب تلقائيًا ويحفظ القائمة ويستكمل من الكاش عند إعادة التشغيل.");
    public string DeleteCacheAfterExport => T("Delete cached pieces after export", "حذف الكاش بعد التصدير");
    public string ClearFinished => T("Clear finished", "مسح المكتمل");
    public string PauseQueue => T("Pause queue", "إيقاف الطابور");
    public string ResumeQueue => T("Resume queue", "استئناف الطابور");
    public string SelectedJobLog => T("Selected job log", "سجل المهمة المحددة");

    // Doctor page
    public string DoctorTitle => T("Network doctor", "فحص الشبكة والاتصال");
    public string DoctorSubtitle => T("Live BitTorrent session diagnostics and one-click Windows Firewall setup.", "تشخيص مباشر لاتصال BitTorrent وإعداد جدار الحماية بضغطة زر.");
    public string OpenLogFolder => T("Open log folder", "فتح مجلد السجلات");
    public string AllowPortFirewall => T("Allow port in Firewall", "السماح بالمنفذ في الجدار الناري");
    public string LiveDiagEvents => T("Live diagnostic events", "الأحداث المباشرة");

    // Cache page
    public string CacheTitle => T("Cache management", "إدارة الكاش");
    /// <summary>
    /// Describes pinning as protection from automatic eviction, matching the AutoEvict and
    /// MaxCacheGb labels below.
    /// </summary>
    public string CacheSubtitle => T("Cached torrent pieces speed up re-exporting and seeking. Pin torrents to protect them from auto-eviction.", "تُسرّع القطع المحفوظة التقديم والقص. ثبّت التورنت لحمايته من الحذف التلقائي.");
    public string Refresh => T("Refresh", "تحديث");
    public string ClearAllUnpinned => T("Clear all unpinned", "مسح كل غير المثبت");
    public string AutoEvict => T("Auto-evict oldest unpinned when over limit", "حذف الأقدم تلقائيًا عند تجاوز الحد");
    public string MaxCacheGb => T("Max cache (GB)", "الحد الأقصى للكاش (جيجا)");

    // Settings page
    public string SettingsTitle => T("Settings", "الإعدادات");
    public string SettingsSubtitle => T("All settings are saved automatically. Portable mode keeps data beside the app.", "يتم حفظ جميع الإعدادات تلقائيًا.");
    public string LanguageSectionTitle => T("Interface language", "لغة الواجهة");
    public string LanguageSectionDesc => T("Switch instantly between English and Arabic (with full right-to-left layout).", "التبديل الفوري بين الإنجليزية والعربية مع دعم كامل للاتجاه من اليمين لليسار.");
    /// <summary>
    /// Inverted relative to every other property: the label is written in the language the button
    /// switches to, so English mode shows Arabic text and Arabic mode shows English.
    /// </summary>
    public string ToggleLanguageButton => T("التبديل إلى العربية (AR)", "Switch to English (EN)");
    public string SeedingTitle => T("Seeding", "المشاركة (Seeding)");
    /// <summary>
    /// States that seeding is off by default; this class holds only the label, not the setting.
    /// </summary>
    public string SeedingCheck => T("Enable seeding (disabled by default to minimize bandwidth)", "تفعيل الرفع للآخرين (مغلق افتراضيًا لتوفير الباقة)");
    public string PathsTitle => T("Storage paths", "مسارات الحفظ");
    public string OutputFolderLabel => T("Clip output folder", "مجلد حفظ اللقطات");
    public string CacheFolderLabel => T("Torrent cache folder", "مجلد الكاش المؤقت");
    public string NetworkTitle => T("Network", "الشبكة");
    public string ListenPortLabel => T("BitTorrent listen port", "منفذ BitTorrent");

    // Licensing & Subscription Section
    public string LicenseSectionTitle => T("Subscription & License (Free / Pro)", "الاشتراك والتفعيل (Free / Pro)");
    public string ActivatePro => T("Activate Pro", "تفعيل Pro");
    /// <summary>
    /// Promotional and regular pricing labels share the monthly price and differ in the yearly
    /// price. Which one appears is decided by whatever binds to them, not here.
    /// </summary>
    public string UpgradeToProPromo => T("Get Pro ($5/mo · $25/yr Limited Offer)", "احصل على Pro ($5/شهر · $25/سنة لفترة محدودة)");
    public string UpgradeToProRegular => T("Get Pro ($5/mo · $39/yr)", "احصل على Pro ($5/شهر · $39/سنة)");
    public string DeactivatePro => T("Deactivate", "إلغاء التفعيل");
    /// <summary>
    /// Placeholder for the license key box. The key prefix it shows is guidance text only; nothing
    /// in this class checks keys.
    /// </summary>
    public string LicenseKeyHint => T("Paste your Pro license key (TC-PRO-... or Gumroad key)", "الصق كود التفعيل هنا (TC-PRO-... أو كود Gumroad)");
}
