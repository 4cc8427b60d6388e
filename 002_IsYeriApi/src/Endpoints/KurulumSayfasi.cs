namespace IsYeriApi.Endpoints;

// Sihirbazin tek sayfalik arayuzu. Hic dis baglanti yok: betik, stil ve QR satir ici ya da ayni origin'den.
// Istemci SQL sifresini uygulamaya kaydetmez; yalniz /kurulum/* uclarina gonderir, bittiginde pasiflesirler.
public static class KurulumSayfasi
{
    /// <summary>
    /// A C# raw string literal, so quotes and backslashes in the page, such as the '\\' checks in
    /// the script, reach the browser exactly as written. Server-supplied text enters the markup
    /// only after guvenli escapes &amp;, &lt;, &gt; and double quotes. kodUret must produce the
    /// same database-name form as the server. For example, 'ABC-Ticaret 2' is lowercased, and each
    /// run of non-alphanumeric characters becomes '_', giving 'abc_ticaret_2'. An all-symbol code
    /// yields 'app', and every result is cut to 57 characters. That is why veritabani rejects codes
    /// such as 'a-b' and 'a_b', which collapse to one name.
    /// </summary>
    public const string Html = """
<!doctype html>
<html lang="tr" translate="no">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<meta name="google" content="notranslate">
<title>Kurulum</title>
<style>
  :root { --bg:#f8fafc; --kart:#fff; --fg:#0f172a; --sol:#64748b; --cizgi:#e2e8f0;
          --mav:#2563eb; --ye:#16a34a; --kir:#dc2626; --sa:#d97706; }
  * { box-sizing:border-box; }
  body { margin:0; padding:32px 24px; background:var(--bg); color:var(--fg);
         font:16px/1.6 system-ui,-apple-system,Segoe UI,sans-serif; }
  .kap { max-width:840px; margin:0 auto; }
  h1 { font-size:26px; margin:0 0 4px; }
  .alt { color:var(--sol); font-size:14px; margin-bottom:24px; }
  .adim { background:var(--kart); border:1px solid var(--cizgi); border-radius:12px;
          padding:22px 26px; margin-bottom:16px; }
  .adim.pasif { opacity:.45; pointer-events:none; }
  .adim h2 { font-size:18px; margin:0 0 12px; display:flex; align-items:center; gap:10px; }
  .no { width:26px; height:26px; border-radius:50%; background:var(--mav); color:#fff;
        font-size:13px; display:grid; place-items:center; flex:none; }
  .adim.bitti .no { background:var(--ye); }
  label { display:block; font-size:14px; color:var(--sol); margin:12px 0 4px; }
  input, select { width:100%; padding:10px 12px; border:1px solid var(--cizgi);
                  border-radius:8px; font:inherit; background:#fff; color:var(--fg); }
  input[type=checkbox] { width:auto; margin-right:6px; }
  button { margin-top:16px; padding:10px 20px; border:0; border-radius:8px;
           background:var(--mav); color:#fff; font:inherit; font-weight:600; cursor:pointer; }
  button:disabled { opacity:.5; cursor:default; }
  button.ikincil { background:#e2e8f0; color:var(--fg); margin-left:8px; }
  a.dugme { display:inline-block; margin-top:10px; color:var(--mav); font-weight:600; }
  .ipucu { font-size:14px; color:var(--sol); margin-top:6px; }
  .hata { color:var(--kir); font-size:14.5px; margin-top:10px; }
  .ok { color:var(--ye); font-size:14.5px; margin-top:10px; }
  /* Ikincil bilgi katlanir: kuran kisi yalniz gerekeni okusun (kullanici istegi, 24.09.2026). */
  details.ayrinti { margin-top:8px; font-size:14px; color:var(--sol); }
  details.ayrinti summary { cursor:pointer; }
  details.ayrinti[open] summary { margin-bottom:4px; }
  /* Kurulum bitti: 1-3. adimlar gizlenir, 4. adim sonuc kartina doner ve SOLDURULMAZ. Eskiden butun
     adimlar .pasif oluyordu; sayfa beyaz ve donmus gorunuyordu (24.09.2026 VM turu). */
  .kap.tamam .adim:not(#a4), .kap.tamam #a4 > h2, .kap.tamam #a4 .giris { display:none; }
  .bitis-baslik { display:flex; align-items:center; gap:12px; font-size:24px; font-weight:700;
                  color:#166534; margin:2px 0 6px; }
  .bitis-baslik .tik { width:36px; height:36px; border-radius:50%; background:var(--ye); color:#fff;
                       display:grid; place-items:center; font-size:20px; flex:none; }
  .bilgi { background:#f0fdf4; color:#14532d; border-radius:8px; padding:12px 14px;
           font-size:14.5px; margin-top:14px; }
  .kutu { background:#f1f5f9; border-radius:8px; padding:12px; margin-top:12px;
          font-family:ui-monospace,Consolas,monospace; font-size:13px; word-break:break-all; }
  .uyari { background:#fef3c7; color:#78350f; border-radius:8px; padding:12px 14px;
           font-size:14px; margin-top:12px; }
  .uyari ul { margin:6px 0 0; padding-left:18px; }
  .teshis { background:#fef2f2; border:1px solid #fecaca; border-radius:7px;
            padding:12px; margin-top:12px; }
  .teshis b { color:var(--kir); display:block; margin-bottom:6px; }
  .teshis ol { margin:0; padding-left:20px; }
  .teshis li { margin:4px 0; font-size:14px; }
  .teshis details { margin-top:10px; }
  .teshis summary { cursor:pointer; font-size:12px; color:var(--sol); }
  .teshis pre { white-space:pre-wrap; word-break:break-word; margin:6px 0 0;
                font-family:ui-monospace,Consolas,monospace; font-size:11px; color:var(--sol); }
  .ikili { display:flex; gap:10px; }
  .ikili > * { flex:1; }
  /* Cok firmali secim: her satir bir Mikro firma veritabani. */
  .fsatir { display:flex; gap:8px; align-items:center; margin:6px 0; }
  .fsatir label { display:flex; align-items:center; gap:6px; flex:2; margin:0;
                  font-size:13px; font-weight:600; color:var(--fg); cursor:pointer; }
  .fsatir input[type=text] { flex:1; margin:0; }
  .fsatir.pasif { opacity:.45; }
  img.qr { width:220px; height:220px; display:block; margin:16px auto; image-rendering:pixelated; }
  /* Windows Akilli Uygulama Denetimi uyarisi: adimlarin USTUNDE, belirgin; sihirbazi engellemez. */
  .sac { background:#fff7ed; border:2px solid #f59e0b; color:#7c2d12; border-radius:12px;
         padding:18px 22px; margin-bottom:16px; font-size:15px; }
  .sac h2 { font-size:17px; margin:0 0 8px; color:#9a3412; }
  .sac ol { margin:6px 0 0; padding-left:22px; }
  .sac li { margin:4px 0; }
  .sac .not { font-size:14px; margin-top:10px; }
  .sac details.ayrinti { color:#7c2d12; }
  .sac button { background:#c2410c; }
</style>
</head>
<body>
<div class="kap">
  <h1>Kurulum</h1>
  <div class="alt">Dört adımda biter. Bu sayfa yalnızca bu bilgisayarda açılır ve kurulum bitince kapanır.</div>
  <script>
  // Internet Explorer 11 (Windows Server 2016/2019'da varsayilan tarayici) asagidaki ana betigi hic
  // calistiramaz; adim dugmeleri sessizce olu kalirdi. Bu blok bilerek ESKI sozdizimiyle yazili (ayri
  // script: ana betigin sozdizimi hatasi bunu etkilemez).
  if (!window.fetch || !window.Promise) {
    document.write('<div class="hata" id="eskiTarayici" style="font-size:18px;padding:18px">Bu sayfa Internet Explorer\'da çalışmaz. ' +
      'Adresi Microsoft Edge ya da Google Chrome\'da açın. Sunucuda ikisi de yoksa önce Microsoft Edge\'i kurun.</div>');
  }
  </script>
  <div id="oturum"></div>
  <div id="ortam"></div>

  <!-- 1 ------------------------------------------------------------------ -->
  <div class="adim" id="a1">
    <h2><span class="no">1</span> Kurulum kodu</h2>
    <label>Size verilen kurulum kodu (tek seferlik)</label>
    <input id="kod" placeholder="abcticaret-K7M2Q9" autocomplete="off">
    <button id="lbtn" onclick="lisans()">Doğrula ve devam et</button>
    <div id="m1"></div>
  </div>

  <!-- 2 ------------------------------------------------------------------ -->
  <div class="adim pasif" id="a2">
    <h2><span class="no">2</span> Mikro veritabanı</h2>
    <label>SQL sunucusu</label>
    <input id="sunucu" list="ornekler" placeholder="localhost\SQLEXPRESS">
    <datalist id="ornekler"></datalist>
    <div class="ipucu" id="ornekNotu"></div>
    <details class="ayrinti"><summary>SQL başka bir bilgisayarda mı?</summary>
      Adını elle yazın: MAKINE\ORNEK ya da IP\ORNEK. Listenin başında bu bilgisayardaki SQL örnekleri gelir;
      Bağlan düğmesi yalnız bağlanmayı dener, yanlış ad bir şey bozmaz.</details>
    <div class="ikili">
      <div>
        <label>SQL kullanıcı adı (örn. sa)</label>
        <input id="sqlkul" placeholder="sa" autocomplete="off">
      </div>
      <div>
        <label>Şifre</label>
        <input id="sqlsif" type="password" autocomplete="new-password">
      </div>
    </div>
    <div class="ipucu">Yalnızca kurulumda kullanılır, kaydedilmez. Boş bırakırsanız Windows kimliği denenir.</div>
    <details class="ayrinti"><summary>Bu kimlikle ne yapılır?</summary>
      Uygulama aynı sunucuda <b>kendi veritabanını</b> açar (Caltavex_&lt;kod&gt;). Mikro veritabanına yalnız okuma ve
      seçili alanlara yazma yetkisi olan ayrı bir SQL kullanıcısı üretilir.</details>
    <button onclick="sqlDene()">Bağlan ve veritabanlarını listele</button>
    <div id="m2"></div>
    <div id="dbsec" style="display:none">
      <label>Firmalar</label>
      <div class="ipucu" id="firmaIpucu"></div>
      <div id="firmalar"></div>
      <button id="kurbtn" onclick="veritabani(false)">Şemayı kur ve devam et</button>
      <div id="m2b"></div>
    </div>
  </div>

  <!-- 3 ------------------------------------------------------------------ -->
  <div class="adim pasif" id="a3">
    <h2><span class="no">3</span> İlk yönetici</h2>
    <div class="ipucu">Personel hesaplarını uygulamada bu kişi açar.</div>
    <label>Mikro kullanıcısı</label>
    <select id="ymikro" onchange="mikroSecimi()"><option value="">Mikro kullanıcıları yükleniyor…</option></select>
    <div class="ipucu" id="ymikroNot">Uygulamadaki kullanıcı numarası Mikro'daki numarayla aynı olur; bu kişinin
      uygulamadan Mikro'ya yazdığı kayıtlar Mikro'da bu kullanıcıyla görünür.</div>
    <div id="yyeni" style="display:none">
      <div class="uyari" id="yyeniNot"></div>
      <div class="ikili">
        <div>
          <label>SQL yönetici kullanıcı adı (2. adımdaki, örn. sa)</label>
          <input id="ysqlkul" autocomplete="off">
        </div>
        <div>
          <label>Şifre</label>
          <input id="ysqlsif" type="password" autocomplete="new-password">
        </div>
      </div>
      <div class="ipucu">Yalnızca Mikro'da kullanıcı açmak için kullanılır, kaydedilmez. Boş bırakırsanız Windows kimliği denenir.</div>
    </div>
    <div class="ikili">
      <div>
        <label>Kullanıcı adı (küçük harf, rakam, nokta)</label>
        <input id="yad" placeholder="ahmet.yilmaz" autocomplete="off">
      </div>
      <div>
        <label>Ad soyad</label>
        <input id="yadsoyad" placeholder="AHMET YILMAZ" autocomplete="off">
      </div>
    </div>
    <div class="ikili">
      <div>
        <label>Şifre (en az 6 karakter)</label>
        <input id="ysif" type="password" autocomplete="new-password">
      </div>
      <div>
        <label>Şifre (tekrar)</label>
        <input id="ysif2" type="password" autocomplete="new-password">
      </div>
    </div>
    <button id="ybtn2" onclick="yonetici()">Yöneticiyi oluştur</button>
    <div id="m3"></div>
  </div>

  <!-- 4 ------------------------------------------------------------------ -->
  <div class="adim pasif" id="a4">
    <h2><span class="no">4</span> Bitir</h2>
    <div class="giris">
      <div class="ipucu">Telefonlar son ekrandaki QR kodla bağlanır. Yeniden başlatma gerekmez.</div>
      <!-- Seffaflik (GelistiriciHesabi.cs): sahibin destek hesabi gizli acilmaz; musteri bunu burada okur. -->
      <div class="ipucu">Fensatro desteği için <b>gelistirici.destek</b> adlı bir geliştirici hesabı açılabilir;
        Kullanıcılar ekranında görünür, istediğiniz zaman pasifleştirebilirsiniz.</div>
      <button id="tbtn" onclick="tamamla()">Kurulumu tamamla</button>
    </div>
    <div id="m4"></div>
  </div>
</div>

<script>
const $ = i => document.getElementById(i);
// Kurulum anahtari HttpOnly cerezde (caltavex_kurulum, Path=/kurulum): sayfa onu okuyamaz ve okumasi
// gerekmez — ayni kaynaga giden her istekte tarayici kendisi gonderir. Sunucu /kurulum?anahtar=...
// adresini cereze cevirip anahtarsiz /kurulum'a yonlendirdi; adres cubugunda yine de bir sorgu kalmissa
// (eski bir yer imi) silinir.
if (location.search) history.replaceState(null, '', location.pathname);

// Anahtarsiz/yanlis anahtarli ya da kurulumu bitmis istek sunucudan GOVDESIZ 404 alir.
function oturumYokHtml() {
  const adres = 'http://' + location.host + '/kurulum?anahtar=';
  return '<div class="teshis"><b>Kurulum oturumu geçersiz.</b><ol>' +
    '<li>Kurulum tamamlandıysa bu sayfa artık kapalıdır; yapılacak bir şey yok.</li>' +
    '<li>Tamamlanmadıysa kurulum programını (CaltavexKurulum.exe) yeniden çalıştırın: sihirbazı doğru ' +
    'anahtarla açar.</li>' +
    '<li>Ya da bir yönetici kurulum klasöründeki secrets\\kurulum-anahtari.txt dosyasını ' +
    '(varsayılan C:\\Caltavex\\Api\\secrets\\kurulum-anahtari.txt) açıp içindeki anahtarla şu adresi açsın: ' +
    '<span class="kutu" style="display:block">' + guvenli(adres) + '&lt;anahtar&gt;</span></li></ol></div>';
}
function oturumYok() {
  $('oturum').innerHTML = oturumYokHtml();
  document.querySelectorAll('.adim').forEach(a => a.classList.add('pasif'));
}

async function cagir(yol, govde) {
  // x-kurulum-istek: sunucu POST'larda bu basligi ve JSON govdeyi ARAR (CSRF kapisi). Ozel baslik
  // CORS on ucusunu zorunlu kilar: ayni makinedeki baska bir localhost portundan gelen sayfa, cerez
  // gitse bile sihirbazi suremez.
  const y = { headers: { 'content-type': 'application/json', 'x-kurulum-istek': '1' }, credentials: 'same-origin' };
  if (govde) { y.method = 'POST'; y.body = JSON.stringify(govde); }
  const c = await fetch('/kurulum' + yol, y);
  const j = await c.json().catch(() => ({}));
  if (c.status === 404 && !j.hata) {
    const h = new Error('Kurulum oturumu geçersiz (sayfanın üstüne bakın).'); h.kod = 'oturum_yok'; h.govde = j;
    oturumYok();
    throw h;
  }
  // Teshis ve hata kodu hata govdesinde geliyor — Error'a iliştir, yoksa catch
  // blogunda kaybolur ve kullanici yine ham metni gorur.
  if (!c.ok) { const h = new Error(j.mesaj || ('Hata ' + c.status)); h.teshis = j.teshis; h.kod = j.hata; h.govde = j; throw h; }
  return j;
}
function ac(id) { $(id).classList.remove('pasif'); }
function bitir(id) { $(id).classList.add('bitti'); }

function guvenli(s) {
  return String(s == null ? '' : s)
    .replace(/[&<>"]/g, c => ({ '&':'&amp;', '<':'&lt;', '>':'&gt;', '"':'&quot;' }[c]));
}
function liste(dizi) {
  return (dizi && dizi.length) ? '<ul>' + dizi.map(u => '<li>' + guvenli(u) + '</li>').join('') + '</ul>' : '';
}

// Tanınmayan hatada uzak yardıma gönderilecek bağlam. sqlDene() dolduruyor.
// ⚠ Burada TAM OLARAK bu dört alan var: sifre, sunucu adi, kullanici adi ve
//   baglanti dizesi BILEREK yok.
let sonHata = null;

// Turkce teshis + katlanmis ham hata. Teshis yoksa yalniz ham hataya duser.
function teshisHtml(teshis, ham) {
  if (!teshis) return '<div class="hata">' + guvenli(ham || 'Bağlanılamadı') + '</div>';
  return '<div class="teshis"><b>' + guvenli(teshis.ozet) + '</b><ol>' +
    (teshis.adimlar || []).map(a => '<li>' + guvenli(a) + '</li>').join('') + '</ol>' +
    (ham ? '<details><summary>Teknik ayrıntı (destek hattı için)</summary><pre>' +
      guvenli(ham) + '</pre></details>' : '') +
    // ⚠ ONAY ZORUNLU. Tanınmayan hatada bile kendiliğinden dışarı bir şey gönderilmez;
    //   düğme gösterilir ve neyin gideceği yazar.
    (teshis.taninan === false && sonHata
      ? '<div class="ipucu" style="margin-top:12px">Bu hata tanınmadı. İsterseniz hata ' +
        'metni Fensatro destek sunucusuna gönderilip daha ayrıntılı bir açıklama istenebilir. ' +
        '<b>Şifreniz, sunucu adınız ve bağlantı bilgileriniz gönderilmez.</b></div>' +
        '<button id="ybtn" onclick="yardimIste()">Yardım iste</button>' +
        '<div id="ycevap"></div>'
      : '') + '</div>';
}

// Uzak yardım. Basarisizlik SESSIZ: kurulum zaten devam edebiliyor.
async function yardimIste() {
  const b = $('ybtn');
  if (b) { b.disabled = true; b.textContent = 'Soruluyor…'; }
  try {
    const y = await cagir('/yardim', sonHata);
    $('ycevap').innerHTML =
      '<div class="teshis" style="background:#f0fdf4;border-color:#bbf7d0;margin-top:12px">' +
      '<b style="color:#166534">' + guvenli(y.ozet) + '</b><ol>' +
      (y.adimlar || []).map(a => '<li>' + guvenli(a) + '</li>').join('') + '</ol></div>';
    if (b) b.style.display = 'none';
  } catch (e) {
    $('ycevap').innerHTML = '<div class="hata">' + guvenli(e.message) + '</div>';
    if (b) { b.disabled = false; b.textContent = 'Tekrar dene'; }
  }
}

// Tunel blogu. t: sunucunun {durum, mesaj, elleKomutlar} nesnesi (1. adim sonucu ya da canli durum).
// elleKomutlar doluysa otomatik kurulum yapilmadi/yapilamadi: uyari + (1. adimda) token + komutlar.
// Token yalniz 1. adimin yanitinda ve yalniz yedek yolda gelir; sunucu onu hicbir yere yazmaz.
function tunelHtml(t, token, alanAdi) {
  if (!t) return '';
  if (t.durum === 'kuruldu') {
    return '<div class="ok"><b>Tünel kuruldu.</b> ' + guvenli(t.mesaj) +
      (alanAdi ? ' Birkaç dakika içinde https://' + guvenli(alanAdi) + ' adresinden erişilebilir.' : '') + '</div>';
  }
  if (t.durum === 'calisiyor') return '<div class="ok">' + guvenli(t.mesaj) + '</div>';
  // Servis calisiyor ama Cloudflare'e bagli degil (disa 7844 kapali ya da token yenilenmis): elle komut yok,
  // yeniden kurmak duzeltmez; sari kutu, cunku QR'daki https adresi acilmayacak.
  if (t.durum === 'baglanamiyor') return '<div class="uyari"><b>Tünel Cloudflare\'e bağlanamadı.</b> ' + guvenli(t.mesaj) + '</div>';
  const komutlar = t.elleKomutlar || [];
  if (!komutlar.length) return '<div class="ipucu">' + guvenli(t.mesaj) + '</div>';
  const baslik = { prova: 'Prova', duruyor: 'Tünel çalışmıyor', yok: 'Fensatro tüneli kurulu değil',
                   yabanci: 'Fensatro tüneli kurulu değil' }[t.durum] || 'Tünel otomatik kurulamadı';
  return '<div class="uyari"><b>' + baslik + '.</b> ' + guvenli(t.mesaj) +
    (token
      ? '<div style="margin-top:10px">Tünel token\'ı — bu uygulamaya kaydedilmez ve bir daha gösterilmez; ' +
        'şimdi kopyalayıp saklayın:</div><div class="kutu">' + guvenli(token) + '</div>' +
        '<button type="button" onclick="kopyala(this)">Token\'ı kopyala</button>'
      : '') +
    komutlar.map(k => '<div style="margin-top:10px">' + guvenli(k.aciklama) + '</div>' +
      '<div class="kutu">' + guvenli(k.komut) + '</div>').join('') +
    '</div>';
}

function kopyala(b) {
  const kutu = b.previousElementSibling;
  if (!kutu || !navigator.clipboard) return;
  navigator.clipboard.writeText(kutu.textContent).then(
    () => { b.textContent = 'Kopyalandı'; },
    () => { b.textContent = 'Kopyalanamadı — elle seçip kopyalayın'; });
}

// 1. adim IKI asamali (26.09.2026): once kodun KIME ait oldugu sorulur (kod YANMAZ), teknisyen onaylarsa
// etkinlestirilir. Test sunucusuna TELMERA'in kodu yazilmis, kod aninda yanmis ve TELMERA'in tuneli test makinesine
// inmisti; 1. adim geri alinmiyor. Onay beklerken kod kutusu kilitli: onaylanan kod gonderilen koddur.
let onizlenenKod = null;
async function lisans() {
  const b = $('lbtn');
  const kod = $('kod').value.trim();
  b.disabled = true; $('kod').disabled = true;
  $('m1').innerHTML = '<div class="ipucu">Kod kontrol ediliyor…</div>';
  try {
    const o = await cagir('/lisans-onizle', { kod });
    onizlenenKod = kod;
    const kim = o.unvan
      ? '<b>' + guvenli(o.unvan) + '</b> (' + guvenli(o.alanAdi) + ')'
      : '<b>' + guvenli(o.kod) + '</b> müşterisi (' + guvenli(o.alanAdi) + ')';
    $('m1').innerHTML = '<div class="uyari">Bu kurulum kodu ' + kim + ' için.' +
      (o.dogrulandi ? '' : ' Unvan lisans sunucusundan alınamadı; müşteri kodunu kontrol edin.') +
      '<br>Kod tek kullanımlıktır: devam edince bu sunucu o müşterinin sunucusu olur ve dış erişim tüneli ' +
      'buraya bağlanır. <b>Doğru müşteri mi?</b></div>' +
      '<button id="lonay" onclick="lisansEtkinlestir()">Evet, ' + guvenli(o.unvan || o.kod) + ' için kur</button>' +
      '<button id="lvazgec" class="ikincil" onclick="lisansVazgec()">Hayır, kodu düzelt</button>';
  } catch (e) {
    b.disabled = false; $('kod').disabled = false;
    $('m1').innerHTML = '<div class="hata">' + guvenli(e.message) + '</div>';
  }
}
function lisansVazgec() {
  onizlenenKod = null;
  $('lbtn').disabled = false; $('kod').disabled = false;
  $('m1').innerHTML = '';
  $('kod').focus();
}
async function lisansEtkinlestir() {
  const b = $('lbtn');
  // Dugme kilitlenir: bu adim tunel kurulumuyla bir dakikaya kadar surebilir; ikinci tiklama
  // tek seferlik kodu tekrar gonderir ve "zaten etkin" hatasi basari mesajinin ustune yazardi.
  b.disabled = true;
  $('m1').innerHTML = '<div class="ipucu">Kod doğrulanıyor, ardından dış erişim tüneli kuruluyor. ' +
    'Bu bir dakika kadar sürebilir; lütfen sayfayı kapatmayın…</div>';
  try {
    const s = await cagir('/lisans', { kod: onizlenenKod });
    $('m1').innerHTML = '<div class="ok">' + guvenli(s.unvan || s.kod) + ' — bitiş ' + guvenli(s.bitis || '?') +
      ' (' + (s.kalanGun ?? '?') + ' gün)<br>Modüller: ' + guvenli((s.moduller || []).join(', ') || '—') + '</div>' +
      tunelHtml(s.tunel, s.tunelToken, s.alanAdi);
    bitir('a1'); ac('a2'); ornekleriYukle();
  } catch (e) {
    b.disabled = false; $('kod').disabled = false; onizlenenKod = null;
    $('m1').innerHTML = '<div class="hata">' + guvenli(e.message) + '</div>';
  }
}

// Sunucu onerileri: once bu makinede kayit defterinden bulunan SQL ornekleri (yerel, etiketli), sonra
// yaygin adlar. Kutu YALNIZ sunucu 'onerilen' verirse (tek yerel ornek + servisi calisiyor) ve kutu
// bossa doldurulur; deger her zaman degistirilebilir.
async function ornekleriYukle() {
  try {
    const y = await cagir('/sql-ornekleri');
    const l = (y && y.oneriler) || [];
    $('ornekler').innerHTML = l.map(o => '<option value="' + guvenli(o.sunucu) + '"' +
      (o.etiket ? ' label="' + guvenli(o.etiket) + '"' : '') + '>').join('');
    let not = '';
    if (y.onerilen && !$('sunucu').value) {
      $('sunucu').value = y.onerilen;
      not = 'Bu bilgisayarda bulunan tek SQL örneği kutuya yazıldı; Mikro başka bir sunucudaysa değiştirin.';
    } else if (!l.some(o => o.yerel)) {
      not = 'Bu bilgisayarda kurulu SQL Server örneği bulunamadı: Mikro\'nun SQL\'i büyük olasılıkla ' +
        'başka bir bilgisayarda — onun adını yazın.';
    }
    $('ornekNotu').textContent = not;
  } catch { /* keşif best-effort; elle yazılabilir */ }
}

async function sqlDene() {
  $('m2').innerHTML = ''; $('m2b').innerHTML = ''; $('dbsec').style.display = 'none';
  try {
    const s = await cagir('/sql-dene', {
      sunucu: $('sunucu').value.trim(), kullanici: $('sqlkul').value.trim(), sifre: $('sqlsif').value });
    if (!s.basarili) {
      // Uzak yardim icin baglam. ⚠ Yalniz bunlar: hata numarasi, hata metni ve iki bayrak.
      sonHata = {
        hataNo: (s.hataNo === undefined ? null : s.hataNo),
        hataMetni: s.hata || '',
        windowsKimligi: !$('sqlkul').value.trim(),
        ornekAdiVerildi: $('sunucu').value.indexOf('\\') >= 0,
      };
      $('m2').innerHTML = teshisHtml(s.teshis, s.hata);
      return;
    }
    // Baglandi ama hic veritabani gorunmuyor: hata degil ama cikis da yok.
    if (s.teshis) { $('m2').innerHTML = teshisHtml(s.teshis, null); return; }
    // Listede yalniz Mikro FIRMA veritabanlari var (STOKLAR + CARI_HESAPLAR); merkezi veritabani
    // (MikroDesktop) ve _LOGDATA/_REPORT/_WORKDATA sunucuda suzuldu.
    firmaSatirlariCiz(s.veritabanlari || [], s.unvanlar || {});
    $('m2').innerHTML =
      '<div class="ok">Bağlandı — ' + guvenli(s.surum || 'SQL Server') + ', ' +
      (s.veritabanlari || []).length + ' Mikro firma veritabanı bulundu.</div>' +
      (s.tlsUyarisi
        ? '<div class="uyari">Bu SQL Server sürümü 2014 veya daha eski. Windows 11 makinelerde ' +
          'TLS 1.0/1.1 kapalı geldiği için bağlantı ileride kopabilir — sunucuya TLS 1.2 ' +
          'güncellemesi (KB3135244) kurulması önerilir.</div>'
        : '') +
      (s.sifrelemeKapatildi
        ? '<div class="uyari"><b>Şifreleme kapatıldı.</b> Sunucu ile şifreli bağlantı ' +
          'kurulamadığı için bağlantı şifresiz yapıldı; veriler yerel ağda düz akacak. ' +
          'Kalıcı çözüm sunucuya TLS 1.2 güncellemesini (KB3135244) kurmaktır — sonrasında ' +
          'kurulum tekrarlanırsa şifreleme kendiliğinden geri açılır.</div>'
        : '');
    $('dbsec').style.display = 'block';
  } catch (e) { $('m2').innerHTML = teshisHtml(e.teshis, e.message); }
}

// Firma kodunun SQL ad hali. VeritabaniKimligi.KodTemizle ile AYNI kural olmali: ekranda
// gosterilen kod ile acilan veritabani adi ayrisirsa teknisyen yanlis firmaya bakar.
function kodUret(metin) {
  const t = String(metin || '').toLowerCase().replace(/[^a-z0-9]+/g, '_').replace(/^_+|_+$/g, '');
  return (t || 'app').slice(0, 57);
}

// Bulunan her Mikro firma veritabani icin bir satir: sec + kod + gorunen ad.
// Tek veritabani bulunduysa gorunum bugunkuyle ayni sadelikte kalir (tek satir, isaretli).
//
// ⚠ ONCEKI SECIM KORUNUR. Teknisyen "Baglan ve veritabanlarini listele"ye YENIDEN basabilir
// (sifreyi duzeltmek, baska sunucu denemek icin — saha belgesi de bunu oneriyor). Satirlar
// her seferinde sifirdan cizildigi icin sekiz firmalik isaretleme ve elle yazilmis kodlar
// sessizce ucuyordu. Ayni veritabani yeniden gelirse eski secim/kod/ad geri konur.
// Gorunen ad onerisi Mikro'nun kendi unvanindan (kisa hali, sunucu hesaplar); yoksa kutu BOS gelir.
// ⚠ Eskiden kutu VERITABANI ADIYLA doluyordu; degistirilmeyince patron ekrani "MikroDesktop_ADK"
// gosterdi (TELMERA, 27.09.2026).
function firmaSatirlariCiz(dbler, unvanlar) {
  unvanlar = unvanlar || {};
  const onceki = {};
  document.querySelectorAll('#firmalar .fsatir').forEach(function (r) {
    const k = r.querySelector('.fsec');
    onceki[k.getAttribute('data-db')] = {
      secili: k.checked,
      kod: r.querySelector('.fkod').value,
      ad: r.querySelector('.fad').value,
    };
  });
  const ilkKezMi = Object.keys(onceki).length === 0;

  $('firmalar').innerHTML = dbler.map(function (d, i) {
    const e = onceki[d];
    // Ilk cizimde yalniz ilk satir isaretli; yeniden cizimde eski karar aynen korunur ve
    // ONCEDEN GORULMEMIS bir veritabani isaretsiz gelir (kullanici bilerek eklesin).
    const secili = e ? e.secili : (ilkKezMi && i === 0);
    const kod = e ? e.kod : kodUret(d.replace(/^mikrodesktop[_]?/i, '') || d);
    const ad = e ? e.ad : (unvanlar[d] || '');
    return '<div class="fsatir' + (secili ? '' : ' pasif') + '">' +
      '<label><input type="checkbox" class="fsec" data-db="' + guvenli(d) + '"' +
        (secili ? ' checked' : '') + ' onchange="firmaSatirTazele(this)"> ' + guvenli(d) + '</label>' +
      '<input type="text" class="fkod" placeholder="kod" value="' + guvenli(kod) + '"' +
        (secili ? '' : ' disabled') + '>' +
      '<input type="text" class="fad" placeholder="Görünen ad" value="' + guvenli(ad) + '"' +
        (secili ? '' : ' disabled') + '>' +
      '</div>';
  }).join('');
  // Yeniden cizimde hicbiri isaretli kalmadiysa (liste tumden degisti) ilk satiri isaretle:
  // bos listeyle gonderim denemesi hata verir, teknisyen sebebini anlamaz.
  if (dbler.length && !document.querySelector('#firmalar .fsec:checked')) {
    const ilk = document.querySelector('#firmalar .fsec');
    ilk.checked = true; firmaSatirTazele(ilk);
  }
  $('firmaIpucu').innerHTML = dbler.length > 1
    ? 'Hizmet verilecek firmaları işaretleyin. <b>Kod kalıcıdır</b>, sonradan değiştirmeyin.' +
      '<details class="ayrinti"><summary>Ayrıntı</summary>Her firma için ayrı bir uygulama veritabanı ' +
      'açılır; kullanıcılar uygulamada firma değiştirebilir. Kodu sonradan değiştirmek sahadaki kullanıcıyı ' +
      'sessizce başka bir firmanın verisine düşürür. Görünen ad serbestçe değişir.</details>'
    : 'Tek Mikro firma veritabanı bulundu.';
}

function firmaSatirTazele(kutu) {
  const satir = kutu.closest('.fsatir');
  satir.classList.toggle('pasif', !kutu.checked);
  satir.querySelectorAll('input[type=text]').forEach(function (g) { g.disabled = !kutu.checked; });
}

// Isaretli satirlar. Bos donerse cagiran hata gosterir.
function secilenFirmalar() {
  return Array.prototype.slice.call(document.querySelectorAll('#firmalar .fsatir'))
    .filter(function (r) { return r.querySelector('.fsec').checked; })
    .map(function (r) {
      return {
        kod: r.querySelector('.fkod').value.trim(),
        ad: r.querySelector('.fad').value.trim(),
        veritabani: r.querySelector('.fsec').getAttribute('data-db'),
      };
    });
}

// Sema kurulumu 10-30 sn surebilir; dugme kilitlenir, ekranda "kuruluyor" yazar.
async function veritabani(dbaKuruldu) {
  const b = $('kurbtn');
  const secili = secilenFirmalar();
  // Istemci tarafi hizli denetim; sunucu ayni kurallari yeniden dogruluyor (firma_listesi).
  // ⚠ Tekillik SQL ad hali uzerinden: 'a-b' ve 'a_b' ayri kodlar ama ayni veritabanina duser.
  if (!secili.length) { $('m2b').innerHTML = '<div class="hata">En az bir firma işaretleyin.</div>'; return; }
  if (secili.some(function (f) { return !f.kod; })) {
    $('m2b').innerHTML = '<div class="hata">İşaretli her firmanın kodu dolu olmalı.</div>'; return;
  }
  const adlar = secili.map(function (f) { return kodUret(f.kod); });
  if (new Set(adlar).size !== adlar.length) {
    $('m2b').innerHTML = '<div class="hata">Kodlar tekil olmalı; iki firma aynı veritabanı adına düşüyor.</div>';
    return;
  }
  b.disabled = true; $('m2b').innerHTML = '<div class="ipucu">Şema kuruluyor, lütfen bekleyin…</div>';
  try {
    const s = await cagir('/veritabani', {
      // veritabani: geriye uyumluluk — isaretli ILK satirin veritabani. DBA yolu ve
      // scripts\kurulum-e2e.ps1 yalniz bu alani gonderiyor.
      sunucu: $('sunucu').value.trim(), veritabani: secili[0].veritabani, firmalar: secili,
      kullanici: $('sqlkul').value.trim(), sifre: $('sqlsif').value, dbaKuruldu: !!dbaKuruldu });
    $('m2b').innerHTML =
      '<div class="ok"><b>Veritabanı hazır.</b> ' + guvenli(s.veritabani) +
      (s.dbaYolu ? ' — şema DBA tarafından kurulmuş.' : '') + '</div>' +
      '<details class="ayrinti"><summary>Ayrıntılar</summary>' +
      (s.dbaYolu
        ? 'Uygulama veritabanı: <b>' + guvenli(s.uygulamaVeritabani) + '</b>; girilen kimlik uygulama kimliği olarak kullanılıyor.'
        : 'Uygulama veritabanı: <b>' + guvenli(s.uygulamaVeritabani) + '</b> — ' + s.uygulanan + ' şema betiği uygulandı' +
          (s.atlanan ? ' (' + s.atlanan + ' güncel)' : '') + ', ' + s.synonymSayisi + ' Mikro nesnesine synonym açıldı.' +
          '<br>Uygulama kimliği: <b>' + guvenli(s.loginAdi) + '</b> (şifresi üretildi ve yalnızca bağlantı ayarına yazıldı).') +
      (s.merkeziVeritabani
        ? '<br>Mikro merkezi veritabanı: <b>' + guvenli(s.merkeziVeritabani) + '</b> (kullanıcı listesi ve vergi daireleri buradan okunur).'
        : '') +
      (s.satici
        ? '<br>PDF künyesi Mikro\'dan alındı: <b>' + guvenli(s.satici) + '</b> — düzeltmek için appsettings.Kurulum.json içindeki Satici bölümü.'
        : '') +
      '</details>' +
      // Uyarilar: dusen yetkiler, kurulamayan gorunumler, Mikro sema denetimi, merkezi veritabani ve
      // uygulama kimligi yoklamasi. Kurulumu durdurmayan ama bir ozelligin calismayacagini soyleyen her sey.
      (s.uyarilar && s.uyarilar.length
        ? '<div class="uyari"><b>Kurulum uyarıları (' + s.uyarilar.length + ')</b> — kurulum devam etti; ilgili özellik ' +
          'çalışmayabilir. Aşağıdakileri okuyun ve destek hattına iletin.' + liste(s.uyarilar) + '</div>'
        : '');
    bitir('a2'); ac('a3'); mikroListesi();
  } catch (e) {
    b.disabled = false;
    // DBA dali 'synonym_yarim' (betik yarida kalmis) ya da 'dba_hedef' (betik baska firma icin kosulmus) donerse mesaj
    // "betigi yeniden indirip kosturun" der: indirme baglantisi ve 'DBA kurdu' onayi SILINMEMELI (24.09.2026 dorduncu
    // inceleme; eskiden panel teshis kutusuyla eziliyordu). Otomatik yolun 'synonym_yarim'i DBA paneli istemez.
    const dbaPaneli = e.kod === 'yetki_yetersiz' || e.kod === 'sema_yok' ||
      (!!dbaKuruldu && (e.kod === 'synonym_yarim' || e.kod === 'dba_hedef'));
    if (dbaPaneli) {
      const g = e.govde || {};
      $('m2b').innerHTML =
        '<div class="teshis"><b>' + guvenli(e.message) + '</b>' +
        '<div class="ipucu">İki seçenek var:</div><ol>' +
        '<li>Yukarıya şema kurma yetkisi olan bir SQL kimliği (sysadmin) yazıp tekrar deneyin.</li>' +
        '<li>Betiği indirip veritabanı yöneticinize verin; betik uygulama veritabanını açar, synonym\'leri, ' +
        'şemayı ve kimliği kurar. SSMS\'te koşturduktan sonra aşağıdaki kutuyu işaretleyip uygulama kimliğini ' +
        '(betikteki login adı ve belirlenen şifre) yukarıya yazın.</li></ol>' +
        (g.dbaBetigi ? '<a class="dugme" href="' + guvenli(g.dbaBetigi) + '" download>Kurulum betiğini indir (.sql)</a>' : '') +
        '<div style="margin-top:10px"><label style="display:flex;align-items:center;font-size:13px;color:var(--fg)">' +
        '<input type="checkbox" id="dbaok"> Şemayı DBA kurdu; yukarıdaki kimlik uygulama kimliğidir</label></div>' +
        '<button onclick="if(!$(\'dbaok\').checked){alert(\'Önce kutuyu işaretleyin.\');return;} veritabani(true)">Doğrula ve devam et</button>' +
        '</div>';
      return;
    }
    $('m2b').innerHTML = teshisHtml(e.teshis, e.message);
  }
}

// Mikro kullanicilari (3. adim). Urun kurulumunda hesabin kimlik numarasi Mikro numarasiyla AYNI olur
// (kullanici karari 25.09.2026): yonetici listeden secilir; listede yoksa Mikro'da bos numaraya PASIF,
// sifresiz yeni bir kullanici acilir (2. adimdaki SQL yonetici kimligiyle; kimlik kaydedilmez).
let mikroYeniNo = null;
async function mikroListesi() {
  const s = $('ymikro');
  try {
    const y = await cagir('/mikro-kullanicilari');
    mikroYeniNo = y.yeniNo || null;
    const l = y.kullanicilar || [];
    s.innerHTML = '<option value="">Seçin…</option>' + l.map(function (k) {
      const bagli = (k.eslenenHesaplar || []).length > 0;
      const ad = k.uzunAd || k.kisaAd || '';
      return '<option value="' + k.no + '" data-ad="' + guvenli(ad) + '"' + (bagli ? ' disabled' : '') + '>' +
        k.no + ' — ' + guvenli(ad) + (k.kisaAd && k.uzunAd ? ' (' + guvenli(k.kisaAd) + ')' : '') +
        (bagli ? ' — bağlı: ' + guvenli(k.eslenenHesaplar.join(', ')) : '') + '</option>';
    }).join('') +
      '<option value="yeni">Listede yok — Mikro\'da yeni kullanıcı aç' + (mikroYeniNo ? ' (no ' + mikroYeniNo + ')' : '') + '</option>';
  } catch (e) {
    s.innerHTML = '<option value="yeni">Liste okunamadı — Mikro\'da yeni kullanıcı aç</option>';
    $('ymikroNot').innerHTML = '<span class="hata">Mikro kullanıcıları okunamadı: ' + guvenli(e.message) + '</span>';
  }
  mikroSecimi();
}

function mikroSecimi() {
  const s = $('ymikro');
  const v = s.value;
  const yeni = v === 'yeni';
  $('yyeni').style.display = yeni ? 'block' : 'none';
  if (yeni) {
    // 2. adimda yazilan kimlik sayfada duruyorsa tasinir (sayfa yenilendiyse bos gelir, elle yazilir).
    if (!$('ysqlkul').value && $('sqlkul').value) { $('ysqlkul').value = $('sqlkul').value; $('ysqlsif').value = $('sqlsif').value; }
    $('yyeniNot').innerHTML = 'Mikro\'da <b>' + (mikroYeniNo || 'sıradaki boş') + '</b> numarasıyla, aşağıdaki ad soyadla ' +
      '<b>pasif ve şifresiz</b> bir kullanıcı açılır: Mikro\'ya giriş yapamaz, yalnız bu uygulamanın Mikro\'ya ' +
      'yazdığı kayıtlarda görünür. Mikro\'da da kullanılacaksa Mikro\'nun kullanıcı ekranından şifre verip aktifleştirin.';
  } else if (v) {
    const o = s.options[s.selectedIndex];
    if (!$('yadsoyad').value.trim() && o.getAttribute('data-ad')) $('yadsoyad').value = o.getAttribute('data-ad');
  }
}

async function yonetici() {
  $('m3').innerHTML = '';
  if ($('ysif').value !== $('ysif2').value) { $('m3').innerHTML = '<div class="hata">Şifreler aynı değil.</div>'; return; }
  const mikro = $('ymikro').value;
  if (!mikro) {
    $('m3').innerHTML = '<div class="hata">Mikro kullanıcısını seçin (listede yoksa "Mikro\'da yeni kullanıcı aç").</div>';
    return;
  }
  const govde = { kullaniciAdi: $('yad').value.trim(), adSoyad: $('yadsoyad').value.trim(), sifre: $('ysif').value };
  if (mikro === 'yeni') { govde.yeniMikro = true; govde.sqlKullanici = $('ysqlkul').value.trim(); govde.sqlSifre = $('ysqlsif').value; }
  else govde.mikroKullaniciNo = parseInt(mikro, 10);
  const b = $('ybtn2'); b.disabled = true;
  try {
    const s = await cagir('/yonetici', govde);
    $('m3').innerHTML = '<div class="ok">Yönetici oluşturuldu: <b>' + guvenli(s.kullaniciAdi) + '</b> (' + guvenli(s.adSoyad) + ')' +
      (s.mikroKullaniciNo ? ' — kullanıcı no <b>' + s.mikroKullaniciNo + '</b> (Mikro ile aynı)' +
        (s.mikroYeniAcildi ? ', Mikro\'da pasif olarak yeni açıldı' : '') : '') + '</div>';
    bitir('a3'); ac('a4');
  } catch (e) {
    b.disabled = false;
    // Mikro'da kullanici acildiysa ama hesap acilamadiysa liste tazelenir: tekrar denemede o secilir.
    if (mikro === 'yeni') mikroListesi();
    if (e.kod === 'yonetici_var') {
      // Baska bir yoldan (DBA, onceki deneme) acilmis: adim bitmis sayilir.
      $('m3').innerHTML = '<div class="ok">Bu kurulumda zaten bir yönetici var; adım atlandı.</div>';
      bitir('a3'); ac('a4');
      return;
    }
    $('m3').innerHTML = '<div class="hata">' + guvenli(e.message) + '</div>';
  }
}

async function tamamla() {
  const b = $('tbtn');
  if (b.disabled) return;
  b.disabled = true;
  ortamBitis('suruyor');   // SAC kutusu: bitirme surerken "tekrar kontrol et" kilitli (bkz. ortamBitis)
  try {
    const s = await cagir('/tamamla', {});
    // Bittikten sonra sihirbaz uclari kapanir; SAC yoklamasi ayni makineden /saglik/derin'e bu anahtarla
    // gider (bkz. ortamKontrol). Anahtar zaten bu ekranda QR ve metin olarak gosteriliyor.
    derinAnahtar = s.apiKey || null;
    ortamBitis('bitti');   // sunucu isareti yazdi: sihirbaz uclari artik govdesiz 404
    bitir('a4');
    // Sonuc ekrani: 1-3. adimlar gizlenir, sonuc SOLDURULMAZ (.kap.tamam). Eskiden butun adimlar .pasif
    // oluyordu; sonuc da soluklasiyor, sayfa beyaz ve donmus gorunuyordu (24.09.2026 VM turu).
    document.querySelector('.kap').classList.add('tamam');
    $('m4').innerHTML =
      '<div class="bitis-baslik"><span class="tik">✓</span>Kurulum tamamlandı</div>' +
      '<div class="ipucu">Telefonlar bu QR kodu okutarak bağlanır.</div>' +
      (s.qr ? '<img class="qr" src="' + s.qr + '" alt="QR">' : '') +
      '<div class="kutu">' + guvenli(s.adres) + '<br>' + guvenli(s.apiKey) + '</div>' +
      '<div class="ok">Doğrulandı: uygulama veritabanını görüyor, ' + (s.dogrulama ? s.dogrulama.yoneticiSayisi : '?') + ' aktif yönetici.</div>' +
      // Tunel calismiyorsa QR'daki https adresi acilmaz — son ekranda soylenmeli.
      tunelHtml(s.tunel, null, null) +
      // s.uyari her zaman "Kurulum tamamlandi, yeniden baslatma gerekmiyor" bilgisidir: yesil kutu.
      '<div class="bilgi">' + guvenli(s.uyari) + '</div>';
    window.scrollTo(0, 0);
  } catch (e) { b.disabled = false; ortamBitis(null); $('m4').innerHTML = '<div class="hata">' + guvenli(e.message) + '</div>'; }
}

// Windows 11 Akilli Uygulama Denetimi (Smart App Control). Sunucu kayit defterinden okur: kurulum surerken
// GET /kurulum/ortam, kurulum BITTIKTEN SONRA ayni makineden GET /saglik/derin (windows bolumu; bkz. ortamKontrol).
// kapali | acik | degerlendirme | yok. Uyari YALNIZ acik/degerlendirme'de ve sihirbazi ENGELLEMEZ: hicbir adim
// bu degere bakmaz, kutu yalniz yonlendirir. Metin olculu olmali: kapatmak bazi Windows surumlerinde geri
// alinamayabilir, kesin surum/sure iddia edilmez.
// Kullanici denetimi kapatinca kutu KENDILIGINDEN kalkar: uyari gorunurken sayfa degeri yoklar (24.09.2026 VM turu:
// "kapattim ama uyari kaybolmadi" -- eskiden bitisten sonra dugme de kalkiyor, sayfa bir daha bakamiyordu).
// bitis: null (kurulum suruyor) | 'suruyor' (bitir istegi yolda: dugme kilitli) | 'bitti' (kurulum bitti).
function sacHtml(durum, elle, bitis) {
  if (durum !== 'acik' && durum !== 'degerlendirme') {
    // Kapali ya da ozellik yok: acilista sessiz. Kullanici kontrol ettiyse ya da uyari az once kalktiysa soyle.
    if (!elle) return '';
    return '<div class="sac" style="background:#f0fdf4;border-color:#16a34a;color:#14532d">' +
      (durum === 'kapali'
        ? '<b>Akıllı Uygulama Denetimi kapalı.</b> Windows, Fensatro API\'yi bu ayar yüzünden engellemez.'
        : '<b>Akıllı Uygulama Denetimi bu bilgisayarda bulunamadı.</b> Bu ayar yüzünden bir engel beklenmez.') +
      '</div>';
  }
  const acik = durum === 'acik';
  return '<div class="sac" role="alert">' +
    '<h2>' + (acik
      ? 'Windows Akıllı Uygulama Denetimi AÇIK — Fensatro API engellenebilir'
      : 'Windows Akıllı Uygulama Denetimi değerlendirme modunda — ileride Fensatro API\'yi durdurabilir') + '</h2>' +
    '<div>' + (acik
      ? 'İmzasız programları engelliyor; Fensatro API yeniden başlatmada ya da güncellemede açılmayabilir.'
      : 'Şimdilik engellemiyor, ama Windows onu ileride kendiliğinden açabilir; o zaman Fensatro API durur.') +
    ' <b>Şimdi kapatın:</b></div><ol>' +
    '<li>Başlat menüsüne <b>Windows Güvenliği</b> yazıp açın.</li>' +
    '<li><b>Uygulama ve tarayıcı denetimi</b> bölümüne girin.</li>' +
    '<li><b>Akıllı Uygulama Denetimi ayarları</b> bağlantısına tıklayın.</li>' +
    '<li><b>Kapalı</b> seçeneğini işaretleyin (Windows yönetici onayı isteyebilir).</li></ol>' +
    '<div class="not">Kapattığınızda bu uyarı birkaç saniye içinde kendiliğinden kalkar.' +
    (bitis === 'bitti' ? '' : ' Bu uyarı kurulumu durdurmaz.') + '</div>' +
    (elle
      ? '<div class="not"><b>Hâlâ ' + (acik ? 'açık' : 'değerlendirme modunda') + ' görünüyor.</b> Ayarı ' +
        'değiştirdiyseniz birkaç saniye sonra yeniden deneyin.</div>'
      : '') +
    '<button id="sacbtn" type="button" onclick="ortamKontrol(true)"' + (bitis === 'suruyor' ? ' disabled' : '') +
    '>Kapattım, tekrar kontrol et</button>' +
    '<details class="ayrinti"><summary>Ayrıntı</summary>İngilizce Windows\'ta: Windows Security &gt; ' +
    'App &amp; browser control &gt; Smart App Control settings &gt; Off. Bu özellik kapatıldıktan sonra bazı ' +
    'Windows sürümlerinde, Windows sıfırlanmadan ya da yeniden kurulmadan tekrar açılamayabilir. Bu bilgisayar ' +
    'Fensatro API\'yi çalıştıracak sunucuysa kapatmanız önerilir; emin değilseniz BT sorumlunuza danışın.</details>' +
    '</div>';
}

// Son okunan SAC durumu (yalniz ortamKontrol yazar), kurulumun bitis asamasi (yalniz ortamBitis yazar), bitiste
// gelen API anahtari (yalniz tamamla yazar; bitisten sonraki yoklama icin) ve yoklama zamanlayicisi.
let sacSon = null, sacBitis = null, derinAnahtar = null, sacYoklayici = null;

// SAC degerinin sayfadaki TEK okuma yeri: /kurulum/ortam yaniti ya da /saglik/derin'in windows bolumu.
function sacOku(y) { return ((y && y.windows) || y || {}).akilliUygulamaDenetimi; }

// Acilista, "Kapattim, tekrar kontrol et"te ve uyari gorunurken yoklamada. Basarisizlik SESSIZ: bu bir uyari
// kaynagi, sihirbazin bir adimi degil. Kurulum BITTIKTEN SONRA sihirbaz uclari govdesiz 404 doner
// (TamamlandiIsaretle) ve cagir() "oturum gecersiz" bandini basardi: o zaman ayni makineden /saglik/derin'e
// (iki kapi: yalniz bu makineden + API anahtari) bitiste gelen anahtarla gidilir. Bitirme yoldayken
// ('suruyor') hicbir yere gidilmez: isaret yanittan ONCE yazildigi icin /kurulum/ortam 404 alabilir.
async function ortamKontrol(elle) {
  if (sacBitis === 'suruyor') return;
  const b = $('sacbtn');
  if (b && elle) { b.disabled = true; b.textContent = 'Kontrol ediliyor…'; }
  const onceki = sacSon;
  try {
    let y;
    if (sacBitis === 'bitti') {
      if (!derinAnahtar) return;
      const c = await fetch('/saglik/derin', { headers: { 'x-api-key': derinAnahtar }, credentials: 'same-origin' });
      if (!c.ok) throw new Error('derin saglik ' + c.status);
      y = await c.json();
    } else {
      y = await cagir('/ortam');
    }
    sacSon = sacOku(y);
    const uyari = sacSon === 'acik' || sacSon === 'degerlendirme';
    // Uyari kalkinca kutu sessizce silinmez: yesil "kapali" notu kalir (elle bakildiysa ya da az once uyari vardiysa).
    const kalkti = !uyari && (onceki === 'acik' || onceki === 'degerlendirme');
    $('ortam').innerHTML = sacHtml(sacSon, elle || kalkti, sacBitis);
    sacYoklamaAyarla(uyari);
  } catch (e) {
    if (b) { b.disabled = false; b.textContent = 'Kapattım, tekrar kontrol et'; }
  }
}

// Uyari gorunurken birkac saniyede bir yeniden yokla, kalkinca dur. Bitisten sonra derin saglik daha agir
// bir uc: aralik uzun. Hic kapatilmazsa yoklama 15 dk sonra kendiliginden durur (dugme kalir).
function sacYoklamaAyarla(uyari) {
  if (!uyari || sacBitis === 'suruyor') {
    if (sacYoklayici) { clearInterval(sacYoklayici); sacYoklayici = null; }
    return;
  }
  if (sacYoklayici) return;
  const son = Date.now() + 15 * 60 * 1000;
  sacYoklayici = setInterval(function () {
    if (Date.now() > son) { clearInterval(sacYoklayici); sacYoklayici = null; return; }
    ortamKontrol(false);
  }, sacBitis === 'bitti' ? 8000 : 4000);
}

// tamamla() haber verir: 'suruyor' dugmeyi kilitler ve yoklamayi durdurur (isaret yanittan ONCE yazilir);
// 'bitti' yoklamayi derin sagliga tasir; null (bitirme basarisiz) dugmeyi ve /kurulum/ortam yoklamasini geri
// verir. 'bitti' geri alinmaz. Kutu yalniz uyari gosteriliyorsa yeniden cizilir.
function ortamBitis(asama) {
  if (sacBitis === 'bitti') return;
  sacBitis = asama;
  if (sacYoklayici) { clearInterval(sacYoklayici); sacYoklayici = null; }
  if (sacSon === 'acik' || sacSon === 'degerlendirme') {
    $('ortam').innerHTML = sacHtml(sacSon, false, asama);
    sacYoklamaAyarla(true);
  }
}

// Yarim kalmis kurulumda kaldigi yerden devam et.
(async () => {
  try {
    const d = await cagir('/durum');
    if (d.lisansTamam) { bitir('a1'); ac('a2'); ornekleriYukle(); $('lbtn').disabled = true; $('kod').disabled = true;
      $('m1').innerHTML = '<div class="ok">Lisans zaten alınmış: ' + guvenli(d.unvan || d.kod) + '</div>' +
        tunelHtml(d.tunel, null, d.alanAdi); }
    if (d.veritabaniTamam) { bitir('a2'); ac('a3');
      $('m2').innerHTML = '<div class="ok">Veritabanı zaten ayarlanmış' + (d.uygulamaVeritabani ? ' (' + guvenli(d.uygulamaVeritabani) + ')' : '') +
        (d.loginAdi ? ' — uygulama kimliği ' + guvenli(d.loginAdi) : '') + '.</div>';
      if (!d.yoneticiTamam) mikroListesi(); }
    if (d.yoneticiTamam) { bitir('a3'); ac('a4');
      $('m3').innerHTML = '<div class="ok">Yönetici zaten oluşturulmuş: ' + guvenli(d.yonetici) + '</div>'; }
  } catch { /* ilk açılış; oturum yoksa cagir() uyarıyı zaten gösterdi */ }
  // Adimlardan BAGIMSIZ: uyari hangi adimda kalinmis olursa olsun ustte gorunur.
  ortamKontrol(false);
})();
</script>
</body>
</html>
""";
}
