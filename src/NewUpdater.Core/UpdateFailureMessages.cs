/*
 * Maps each UpdateFailureKind to a user-facing explanation: a Turkish summary plus numbered remedy
 * steps. The table is built once, on first use of the class, by Add helpers grouped by failure
 * area; For only reads it afterwards. Kinds without an entry fall back to Unknown. Two shared step
 * texts are reused so they read the same in every entry.
 */
using System;
using System.Collections.Generic;

namespace Caldenia.NewUpdater.Core
{
    internal static class UpdateFailureMessages
    {
        /// <summary>
        /// Static initializers run in text order, so this field is filled before anything declared
        /// below it. The shared step texts work only because they are const and inlined at compile
        /// time; as static readonly fields they would still be null here and those steps would come
        /// out empty.
        /// </summary>
        private static readonly Dictionary<UpdateFailureKind, UpdateFailureExplanation> EXPLANATIONS = BuildExplanations();

        private const string MOBILE_HOTSPOT_STEP =
            "Duzelmezse telefonunuzdan mobil hotspot acip guncellemeyi tamamlayin.";

        private const string DNS_CHANGE_STEP =
            "DNS adresinizi Google DNS yapin: 'Tercih edilen' 8.8.8.8, 'Diger' 8.8.4.4.";

        internal static UpdateFailureExplanation For(UpdateFailureKind kind)
        {
            UpdateFailureExplanation explanation;
            if (!EXPLANATIONS.TryGetValue(kind, out explanation))
            {
                // This relies on Unknown being registered in AddConnectivityFailures; without it,
                // this lookup throws KeyNotFoundException.
                return EXPLANATIONS[UpdateFailureKind.Unknown];
            }

            return explanation;
        }

        private static Dictionary<UpdateFailureKind, UpdateFailureExplanation> BuildExplanations()
        {
            var explanations = new Dictionary<UpdateFailureKind, UpdateFailureExplanation>();
            // Each Add assigns by key, so if two helpers registered the same kind the later call
            // in this order would win. As written, each of the fifteen kinds appears once.
            AddConnectivityFailures(explanations);
            AddInterceptionFailures(explanations);
            AddTurkTelekomFailure(explanations);
            AddLocalSecurityFailures(explanations);
            AddSecurityLayerFailures(explanations);
            AddServerFailures(explanations);
            AddServerSideFaults(explanations);
            AddDiskFailures(explanations);
            return explanations;
        }

        private static void AddConnectivityFailures(Dictionary<UpdateFailureKind, UpdateFailureExplanation> explanations)
        {
            // Generic fallback, also returned for any kind without its own entry. Its four steps
            // cover the connection, DNS, firewall and the hotspot step.
            Add(explanations, UpdateFailureKind.Unknown,
                "Guncelleme sunucularina baglanilamadi.",
                "Internet baglantinizi kontrol edin.",
                DNS_CHANGE_STEP,
                "Guvenlik duvari veya antivirus programinizda Caldenia'e izin verin.",
                MOBILE_HOTSPOT_STEP);

            // Its DNS step spells out the settings path and repeats the server numbers inline
            // instead of using DNS_CHANGE_STEP, so edits to that constant don't reach this entry.
            Add(explanations, UpdateFailureKind.DnsFailure,
                "Guncelleme sunucusunun adresi cozumlenemedi (DNS hatasi). Sunucularimiz calisiyor; sorun buyuk ihtimalle sizin baglantinizda.",
                "Internet baglantinizin acik oldugundan emin olun.",
                "Internet saglayicinizin 'Guvenli Internet' / 'Aile Profili' hizmeti aciksa kapatin; bu hizmet adres cozumlemeyi engelleyebiliyor.",
                "Windows > Ag ve Internet > Bagdastirici secenekleri > IPv4 ayarlarinda DNS adresinizi Google DNS yapin: 'Tercih edilen' 8.8.8.8, 'Diger' 8.8.4.4.",
                "Modeminizi kapatip yeniden acin.",
                MOBILE_HOTSPOT_STEP);

            // Mentions timeouts on slow links, then firewall, VPN or proxy and a modem restart,
            // before the hotspot step.
            Add(explanations, UpdateFailureKind.ConnectionFailure,
                "Guncelleme sunucusuna baglanti kurulamadi.",
                "Internet baglantinizi kontrol edin; cok yavas baglantilarda indirme zaman asimina ugrar.",
                "Guvenlik duvari veya antivirus programinizda Caldenia'e izin verin.",
                "Varsa VPN veya proxy programini kapatin.",
                "Modeminizi kapatip yeniden acin ve birkac dakika sonra tekrar deneyin.",
                MOBILE_HOTSPOT_STEP);
        }

        private static void AddInterceptionFailures(Dictionary<UpdateFailureKind, UpdateFailureExplanation> explanations)
        {
            // For cases where a blocking page came back instead of the update server. Provider and
            // modem filters come first, then DNS, another network and the hotspot step.
            Add(explanations, UpdateFailureKind.ContentFilter,
                "Baglantiniz bir aile filtresi / icerik engeli tarafindan kesiliyor: guncelleme sunucusu yerine bir engelleme sayfasi dondu.",
                "Internet saglayicinizin 'Guvenli Internet', 'Aile Profili' veya 'Cocuk Profili' hizmetini kapatin.",
                "Bu hizmet Turk Telekom, Superonline, Vodafone, Turkcell gibi saglayicilarda abone panelinden ya da musteri hizmetlerinden kapatiliyor.",
                "Modem arayuzundeki 'Ebeveyn Denetimi' / 'URL Filtresi' ayarini kapatin.",
                DNS_CHANGE_STEP,
                "Okul, isyeri veya ortak bir agdaysaniz baska bir aga baglanin.",
                MOBILE_HOTSPOT_STEP);

            // Network-redirect case; the first step covers login pages on shared networks, ahead
            // of DNS and VPN advice.
            Add(explanations, UpdateFailureKind.IspInterception,
                "Internet saglayiciniz veya bagli oldugunuz ag, istegi kendi sayfasina yonlendirdi; guncelleme sunucusuna ulasilamadi.",
                "Otel, kafe, okul gibi bir agdaysaniz once tarayicidan agin giris sayfasini onaylayin.",
                DNS_CHANGE_STEP,
                "Varsa VPN veya proxy programini kapatip tekrar deneyin.",
                "Modeminizi kapatip yeniden acin.",
                MOBILE_HOTSPOT_STEP);
        }

        private static void AddTurkTelekomFailure(Dictionary<UpdateFailureKind, UpdateFailureExplanation> explanations)
        {
            // Operator-specific family filter entry. Its steps cover changing the profile or
            // asking the line owner, then the modem filter, DNS and hotspot steps.
            Add(explanations, UpdateFailureKind.TurkTelekomFamilyFilter,
                "Turk Telekom 'Guvenli Internet' (aile profili) hizmeti guncelleme sunucusunu engelliyor: sunucu yerine operatorun engelleme sayfasi dondu.",
                "guvenlinet.org.tr adresine girip profilinizi 'Standart' yapin; degisiklik birkac dakika icinde etkili olur.",
                "Profili siz kurmadiysaniz yalnizca hat sahibi degistirebilir; Turk Telekom musteri hizmetlerinden 'Guvenli Internet' hizmetinin kapatilmasini isteyin.",
                "Modem arayuzunde ayrica bir 'Ebeveyn Denetimi' / 'URL Filtresi' aciksa onu da kapatin.",
                DNS_CHANGE_STEP,
                MOBILE_HOTSPOT_STEP);
        }

        private static void AddSecurityLayerFailures(Dictionary<UpdateFailureKind, UpdateFailureExplanation> explanations)
        {
            // Security-layer challenge entry. Its steps point at VPN or DNS tools, the system
            // clock, and passing the check in a browser before restarting.
            Add(explanations, UpdateFailureKind.SecurityCheck,
                "Guncelleme sunucusunun onundeki guvenlik katmani (Cloudflare) bir dogrulama istedi. Adresiniz engellenmis degil; Caldenia bu dogrulamayi tarayici gibi cozemiyor.",
                "Varsa VPN, proxy veya DNS degistirici programlari kapatip tekrar deneyin; dogrulama en cok bunlar yuzunden cikiyor.",
                "Bilgisayarinizin tarih ve saat ayarinin dogru oldugundan emin olun; yanlis saat guvenli baglantiyi supheli gosteriyor.",
                "Tarayicinizdan guncelleme.example/version adresini acin; dogrulama ekrani cikarsa gecin ve ardindan Caldenia'i yeniden baslatin.",
                "Ayni ag uzerinden ayni anda cok sayida bilgisayar guncelleme yapiyorsa birkac dakika bekleyin.",
                MOBILE_HOTSPOT_STEP);

            // Rate-limit advice is to wait, avoid repeated launches and update machines on a
            // shared line one at a time.
            Add(explanations, UpdateFailureKind.RateLimited,
                "Kisa surede cok fazla istek gonderildigi icin guncelleme sunucusu istekleri gecici olarak sinirladi.",
                "5-10 dakika bekleyip tekrar deneyin.",
                "Caldenia'i arka arkaya acip kapatmayin; her acilis yeni bir istek demek.",
                "Ayni internet hattinda birden fazla bilgisayar guncelliyorsa sirayla guncelleyin.",
                "Varsa VPN veya proxy programini kapatin; paylasimli IP adresleri sinira cok daha cabuk takiliyor.");
        }

        private static void AddServerSideFaults(Dictionary<UpdateFailureKind, UpdateFailureExplanation> explanations)
        {
            // Server-side entries tell the user the fault is not theirs, so they carry no DNS or
            // hotspot steps.
            Add(explanations, UpdateFailureKind.ServerUnavailable,
                "Caldenia guncelleme sunucusu su anda cevap veremiyor. Sizde bir hata yok, sorun bizim tarafimizda.",
                "10-15 dakika bekleyip Caldenia'i yeniden baslatin.",
                "Bu sirada oyunu mevcut surumle acabilirsiniz; online oynamak icin guncellemenin tamamlanmasi gerekir.",
                "Sorun bir saatten uzun surerse Caldenia Discord sunucusundan durumu kontrol edin.");

            // Has only two steps; the second asks the user to pass on the error code shown in the
            // window.
            Add(explanations, UpdateFailureKind.ManifestNotFound,
                "Guncelleme sunucusunda surum dosyasi bulunamadi. Bu bizim tarafimizdaki bir yapilandirma hatasi, sizin baglantinizla ilgisi yok.",
                "Birkac dakika bekleyip tekrar deneyin; yeni surum yayinlanirken kisa sureli gorulebilir.",
                "Devam ederse Caldenia Discord sunucusuna bildirin ve pencerede yazan hata kodunu da iletin.");
        }

        private static void AddLocalSecurityFailures(Dictionary<UpdateFailureKind, UpdateFailureExplanation> explanations)
        {
            // For responses altered by local interception; the last step reminds the user to turn
            // the disabled protection back on.
            Add(explanations, UpdateFailureKind.ProxyOrAntivirus,
                "Bir antivirus veya proxy programi guncelleme trafigini kesiyor; sunucudan gelen cevap degistirilmis.",
                "Antivirus programinizin 'Web Koruma' / 'HTTPS Taramasi' / 'SSL Taramasi' ozelligini gecici olarak kapatin.",
                "Caldenia klasorunu ve Caldenia.exe dosyasini antivirus istisnalarina ekleyin.",
                "Windows Guvenlik Duvari'nda Caldenia'e izin verin.",
                "Kurumsal bir proxy kullaniyorsaniz baska bir aga baglanin.",
                "Guncelleme bittikten sonra kapattiginiz korumayi tekrar acmayi unutmayin.");
        }

        private static void AddServerFailures(Dictionary<UpdateFailureKind, UpdateFailureExplanation> explanations)
        {
            // Generic rejection by the server, with four steps ending in contacting support.
            Add(explanations, UpdateFailureKind.ServerRejected,
                "Guncelleme sunucusu istegi reddetti.",
                "Birkac dakika bekleyip tekrar deneyin.",
                "Varsa VPN veya proxy programini kapatin.",
                "Isyeri veya okul agindaysaniz baska bir aga baglanin.",
                "Sorun surerse Caldenia destek ekibine bildirin.");

            // TLS failure steps cover Windows updates, the clock, HTTPS scanning in antivirus and
            // the hotspot step.
            Add(explanations, UpdateFailureKind.SecureChannelFailure,
                "Guvenli baglanti (TLS) kurulamadi.",
                "Windows guncellemelerinizi yukleyin; eski Windows surumleri modern guvenli baglantiyi desteklemiyor.",
                "Bilgisayarinizin tarih ve saat ayarinin dogru oldugundan emin olun.",
                "Antivirus programinizin 'HTTPS Taramasi' / 'SSL Taramasi' ozelligini kapatin.",
                MOBILE_HOTSPOT_STEP);

            // For content that could not be validated as the version file.
            Add(explanations, UpdateFailureKind.UnexpectedContent,
                "Guncelleme sunucusundan beklenmeyen bir icerik geldi; surum dosyasi dogrulanamadi.",
                "Birkac dakika bekleyip tekrar deneyin.",
                DNS_CHANGE_STEP,
                "Varsa VPN veya proxy programini kapatin.",
                "Antivirus programinizin web korumasini gecici olarak kapatin.",
                MOBILE_HOTSPOT_STEP);
        }

        private static void AddDiskFailures(Dictionary<UpdateFailureKind, UpdateFailureExplanation> explanations)
        {
            // Disk and permission failures. The summary stresses that folder access, not the
            // network, is the problem; the steps cover antivirus, free space, open windows, admin
            // rights and install location.
            Add(explanations, UpdateFailureKind.LocalFileAccess,
                "Guncelleme dosyasi bilgisayariniza yazilamadi. Sorun internet baglantinizda degil, oyun klasorune erisimde.",
                "Antivirus programinizin Caldenia klasorunu engellemediginden emin olun; klasoru ve Caldenia.exe dosyasini istisnalara ekleyin.",
                "Diskinizde en az 1 GB bos yer oldugundan emin olun.",
                "Acik olan Caldenia ve oyun pencerelerini kapatip tekrar deneyin; dosya baska bir program tarafindan kullaniliyor olabilir.",
                "Caldenia'i yonetici olarak calistirin (sag tik > Yonetici olarak calistir).",
                "Oyun 'Program Files' altinda kuruluysa yazma izni sorunu cikabilir; kullanici klasorune yeniden kurmayi deneyin.");
        }

        private static void Add(Dictionary<UpdateFailureKind, UpdateFailureExplanation> explanations,
            UpdateFailureKind kind, string summary, params string[] steps)
        {
            // Steps are formatted once here, so the stored explanation holds finished text rather
            // than the raw array.
            explanations[kind] = new UpdateFailureExplanation(kind, summary, NumberSteps(steps));
        }

        private static string NumberSteps(string[] steps)
        {
            // No steps gives an empty string, without the heading line.
            if (steps == null || steps.Length == 0)
            {
                return string.Empty;
            }

            // The heading comes first, then each step numbered from 1. Steps 'a' and 'b' give
            // three lines, the heading, '1) a' and '2) b', joined by Environment.NewLine with no
            // trailing newline.
            var lines = new List<string>(steps.Length + 1) { "Cozum icin sirasiyla deneyin:" };
            for (int step = 0; step < steps.Length; step++)
            {
                lines.Add((step + 1) + ") " + steps[step]);
            }

            return string.Join(Environment.NewLine, lines);
        }
    }
}
