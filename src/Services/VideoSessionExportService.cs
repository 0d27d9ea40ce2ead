/*
 * Builds one self-contained HTML page as a string, with inline CSS and script, and writes it as
 * combined.html. The page sits next to the video files it refers to by relative name. The
 * picture-in-picture markup and all of its script are emitted only when a speaker file name is
 * given. The screen video then leads, and the speaker video follows its play, pause and seek and
 * is pulled back when it drifts. Corner and size settings only set the thumbnail's starting
 * position and width.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using CaptureStudio.Localization;
using CaptureStudio.Models;

namespace CaptureStudio.Services;

/// <summary>
/// Erzeugt die HTML-Seite (combined.html), die beide Videos einer Aufnahme synchron anzeigt
/// (Bildschirm-Video als Hauptansicht + verschiebbares, ausblendbares Sprecher-Video als Miniatur).
/// </summary>
public static class VideoSessionExportService
{
    /// <summary>Schreibt combined.html in den angegebenen Ordner und liefert den Dateipfad zurück.</summary>
    public static string WriteCombinedHtml(string outputDir, string screenVideoFileName, string? speakerVideoFileName, SpeakerVideoCorner corner, SpeakerVideoSize size)
    {
        // An existing combined.html is overwritten; Encoding.UTF8 makes the file start with a
        // byte-order mark, matching the meta charset tag.
        var htmlPath = Path.Combine(outputDir, "combined.html");
        File.WriteAllText(htmlPath, BuildCombinedHtml(screenVideoFileName, speakerVideoFileName, corner, size), Encoding.UTF8);
        return htmlPath;
    }

    public static string BuildCombinedHtml(string screenVideoFileName, string? speakerVideoFileName, SpeakerVideoCorner corner, SpeakerVideoSize size)
    {
        // Null and empty both mean no speaker video, so neither thumbnail markup nor sync script
        // is produced.
        var hasPip = !string.IsNullOrEmpty(speakerVideoFileName);
        // Two-letter code of the UI culture, for example "de", used for the page's lang attribute.
        var lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        // Ausgangs-Ecke des Miniatur-Video (es kann später per Maus verschoben werden).
        var startCss = corner switch
        {
            SpeakerVideoCorner.TopLeft => "top:24px; left:24px;",
            SpeakerVideoCorner.TopRight => "top:24px; right:24px;",
            SpeakerVideoCorner.BottomLeft => "bottom:24px; left:24px;",
            _ => "bottom:24px; right:24px;"
        };

        // Width in CSS pixels; any value other than Small or Large gives 280.
        var pipWidth = size switch
        {
            SpeakerVideoSize.Small => 200,
            SpeakerVideoSize.Large => 380,
            _ => 280
        };

        // <meta charset> erzwingt UTF-8 – lokalisierte Texte koennen Zeichen wie "ü" enthalten, die sonst
        // im Standardbrowser falsch dargestellt werden.
        var sb = new StringBuilder();
        // Interpolated verbatim string: doubled braces are literal CSS braces and doubled quotes
        // are literal quotes. File names go through Esc before landing in src attributes.
        sb.Append($@"<!DOCTYPE html>
<html lang=""{lang}"">
<head>
<meta charset=""utf-8"">
<title>{Loc.S("VideoExport_Title")}</title>
<style>
  :root {{ color-scheme: dark; }}
  html, body {{ margin:0; padding:0; height:100%; background:#0d1117; color:#e6edf3; font-family:'Segoe UI',sans-serif; }}
  .stage {{ position:relative; width:100vw; height:100vh; display:flex; align-items:center; justify-content:center; overflow:hidden; }}
  video#screen {{ max-width:100%; max-height:100%; background:#000; }}
  .pip {{ position:absolute; {startCss} width:{pipWidth}px; border:2px solid #30363d; border-radius:8px;
         overflow:hidden; cursor:move; box-shadow:0 4px 16px rgba(0,0,0,.5); touch-action:none; }}
  .pip video {{ display:block; width:100%; }}
  .pip .bar {{ position:absolute; top:0; right:0; display:flex; gap:4px; padding:4px; background:rgba(13,17,23,.6); border-bottom-left-radius:8px; }}
  .pip .bar button {{ border:0; background:rgba(255,255,255,.15); color:#e6edf3; border-radius:4px; padding:2px 6px; font-size:12px; cursor:pointer; }}
  .pip .bar button:hover {{ background:rgba(255,255,255,.3); }}
  .pip.pip-hidden {{ display:none; }}
  .show-btn {{ position:absolute; bottom:16px; right:16px; display:none; border:0; background:#238636; color:#fff;
              border-radius:6px; padding:8px 14px; cursor:pointer; font-size:13px; }}
  .show-btn.visible {{ display:block; }}
</style>
</head>
<body>
<div class=""stage"">
  <video id=""screen"" src=""{Esc(screenVideoFileName)}"" controls></video>
");

        if (hasPip)
        {
            sb.Append($@"  <div class=""pip"" id=""pip"">
    <div class=""bar""><button id=""hideBtn"" title=""{Loc.S("VideoExport_HidePip")}"">✕</button></div>
    <video id=""speaker"" src=""{Esc(speakerVideoFileName!)}"" controls></video>
  </div>
  <button class=""show-btn"" id=""showBtn"">{Loc.S("VideoExport_ShowPip")}</button>");
        }

        // Plain verbatim string, so the script's braces are written single.
        sb.Append(@"</div>
<script>
(function () {
  var screenVideo = document.getElementById('screen');");

        // Without a speaker video, the script only looks up the screen element and ends.
        if (hasPip)
        {
            // A readyState of 2 or more means current frame data is available. As a drift example,
            // screen at 10.0 s and speaker at 10.4 s differ by 0.4 s, so the speaker jumps to 10.0
            // s, while a 0.2 s gap is left alone. Dragging clears right and bottom so that left
            // and top alone place the thumbnail, and clamps it: in a 1000 px window a 280 px
            // thumbnail gets x from 0 to 720. Presses on the hide button do not start a drag.
            sb.Append(@"  var speakerVideo = document.getElementById('speaker');
  var pip = document.getElementById('pip');
  var hideBtn = document.getElementById('hideBtn');
  var showBtn = document.getElementById('showBtn');

  function whenReady(video) {
    return new Promise(function (resolve) {
      if (video.readyState >= 2) resolve();
      else video.addEventListener('loadeddata', resolve, { once: true });
    });
  }

  // Beide Videos werden weder stummgeschaltet noch automatisch gestartet (Browser blockieren Autoplay
  // mit Ton ohne Nutzerinteraktion) – stattdessen nur auf Zeitpunkt 0 vorbereitet, sobald beide bereit
  // sind. Der eigentliche Start erfolgt erst ueber die sichtbaren Player-Controls (siehe 'play' unten).
  Promise.all([whenReady(screenVideo), whenReady(speakerVideo)]).then(function () {
    screenVideo.currentTime = 0;
    speakerVideo.currentTime = 0;
  });

  // Bildschirm-Video fuehrt, Sprecher-Video folgt (Play/Pause/Suchen) – Aufnahme lief auf getrennten
  // Threads mit eigener Zeitbasis (siehe WebcamVideoRecorder), daher periodischer Drift-Ausgleich. Der
  // 'play'-Aufruf hier erfolgt synchron innerhalb des durch den Nutzerklick auf die Screen-Controls
  // ausgeloesten 'play'-Events, zaehlt Browsern daher noch als Nutzergeste und darf auch mit Ton starten.
  screenVideo.addEventListener('play', function () { speakerVideo.play(); });
  screenVideo.addEventListener('pause', function () { speakerVideo.pause(); });
  screenVideo.addEventListener('seeking', function () { speakerVideo.currentTime = screenVideo.currentTime; });
  screenVideo.addEventListener('timeupdate', function () {
    if (Math.abs(speakerVideo.currentTime - screenVideo.currentTime) > 0.3) speakerVideo.currentTime = screenVideo.currentTime;
  });

  hideBtn.addEventListener('click', function () {
    pip.classList.add('pip-hidden');
    showBtn.classList.add('visible');
  });
  showBtn.addEventListener('click', function () {
    pip.classList.remove('pip-hidden');
    showBtn.classList.remove('visible');
  });

  // Verschieben per Maus/Touch (Pointer Events), begrenzt auf den sichtbaren Bereich.
  var dragging = false, offsetX = 0, offsetY = 0;
  pip.addEventListener('pointerdown', function (e) {
    if (e.target === hideBtn) return;
    dragging = true;
    pip.setPointerCapture(e.pointerId);
    var r = pip.getBoundingClientRect();
    offsetX = e.clientX - r.left;
    offsetY = e.clientY - r.top;
    pip.style.right = 'auto';
    pip.style.bottom = 'auto';
  });
  pip.addEventListener('pointermove', function (e) {
    if (!dragging) return;
    var x = Math.min(Math.max(0, e.clientX - offsetX), window.innerWidth - pip.offsetWidth);
    var y = Math.min(Math.max(0, e.clientY - offsetY), window.innerHeight - pip.offsetHeight);
    pip.style.left = x + 'px';
    pip.style.top = y + 'px';
  });
  pip.addEventListener('pointerup', function (e) { dragging = false; pip.releasePointerCapture(e.pointerId); });");
        }

        // Closes the function opened at the start of the script, which runs as soon as it is
        // parsed.
        sb.Append(@"})();
</script>
</body>
</html>");

        return sb.ToString();
    }

    /// <summary>
    /// HTML-encodes quotes, ampersands and angle brackets, so a name like a&amp;b.mp4 becomes
    /// a&amp;amp;b.mp4 and cannot end the attribute early.
    /// </summary>
    private static string Esc(string s) => WebUtility.HtmlEncode(s);
}
