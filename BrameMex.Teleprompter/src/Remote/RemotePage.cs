/*
 * Builds the two static HTML pages that a phone is served: a code form and a control page. Both
 * pages embed the same style block. The form sends the code to "/" as a GET query. The control
 * page polls /api/status every 700 ms and sends actions to /api/do, slider values to /api/speed
 * and section taps to /api/section. A 403 from any call sends the phone back to "/", and the
 * status JSON's data field drives everything the page shows.
 */
namespace BrameMex.Teleprompter.Remote;

/// <summary>The phone page. One screen, large buttons, and it keeps itself up to date.</summary>
internal static class RemotePage
{
    /// <summary>
    /// Shared CSS, concatenated into the head of both pages so they look alike. The grid has three
    /// equal columns and .big spans all three, which puts the play button on its own row above the
    /// rows of three. The page script sets and clears .playing on that button and .cur on the
    /// current section button, so renaming these classes here means changing the script too.
    /// </summary>
    private const string Style =
        "<style>\n" +
        ":root{--bg:#0f1318;--s:#171c23;--s2:#1f2630;--line:#2e3845;--ink:#e7ecf3;--ink2:#a3afbf;--acc:#4da3ff;--rec:#e5484d;--ok:#3dd68c}\n" +
        "*{box-sizing:border-box;-webkit-tap-highlight-color:transparent}\n" +
        "body{margin:0;background:var(--bg);color:var(--ink);font:16px \"Segoe UI\",system-ui,sans-serif;padding:12px max(12px,env(safe-area-inset-left))}\n" +
        "h1{font-size:15px;color:var(--ink2);font-weight:600;margin:4px 2px 10px}\n" +
        ".state{background:var(--s);border:1px solid var(--line);border-radius:12px;padding:12px 14px;margin-bottom:12px}\n" +
        ".state b{font-size:20px} .muted{color:var(--ink2);font-size:13px}\n" +
        ".bar{height:6px;background:var(--s2);border-radius:3px;margin-top:10px;overflow:hidden}.bar i{display:block;height:100%;background:var(--acc);width:0}\n" +
        ".grid{display:grid;grid-template-columns:repeat(3,minmax(0,1fr));gap:8px;margin-bottom:8px}\n" +
        "button{background:var(--s2);color:var(--ink);border:1px solid var(--line);border-radius:12px;font:600 15px \"Segoe UI\",system-ui;padding:14px 4px;min-height:58px;touch-action:manipulation;overflow-wrap:anywhere}\n" +
        "button:active{background:var(--line)} .big{grid-column:span 3;font-size:22px;min-height:76px;background:#1d3b5c;border-color:var(--acc)}\n" +
        ".playing{background:#4a1d20;border-color:var(--rec)}\n" +
        "input[type=range]{width:100%;margin:6px 0 14px;accent-color:var(--acc);height:34px}\n" +
        ".sections{display:flex;flex-direction:column;gap:6px;margin-top:6px}\n" +
        ".sections button{text-align:left;padding:12px;min-height:0;font-weight:400}\n" +
        ".sections button.cur{border-color:var(--acc)}\n" +
        ".login{max-width:360px;margin:12vh auto;text-align:center}\n" +
        ".login input{font:600 28px monospace;width:100%;text-align:center;letter-spacing:6px;padding:12px;border-radius:12px;border:1px solid var(--line);background:var(--s);color:var(--ink)}\n" +
        "</style>";

    /// <summary>
    /// Plain form with no script. Submitting it sends a request such as "/?code=123456", because
    /// the field is named code and the form uses GET to "/". Its maxlength of 6 and numeric input
    /// mode only shape what the phone's keyboard offers.
    /// </summary>
    public static readonly string Login =
        "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n" +
        "<title>Teleprompter remote</title>" + Style + "</head><body><div class=\"login\">\n" +
        "<h1>BrameMex Teleprompter remote</h1>\n" +
        "<p class=\"muted\">Type the six-digit code shown in the teleprompter's Settings, Remotes page.</p>\n" +
        "<form method=\"get\" action=\"/\"><input name=\"code\" inputmode=\"numeric\" autocomplete=\"off\" maxlength=\"6\" autofocus>\n" +
        "<p><button type=\"submit\" style=\"width:100%\">Connect</button></p></form>\n" +
        "</div></body></html>";

    /// <summary>
    /// The script's call() fetches without caching and renders only replies whose ok is true. Any
    /// thrown fetch or JSON error shows "Not connected". speed() restarts a 120 ms timer on each
    /// slider input, so a drag from 40 to 55 sends one request, "?v=55". It sets busy until that
    /// request finishes so that polling does not move the slider under the finger. When unit is
    /// WordsPerMinute the slider spans 20 to 400 and shows wpm; otherwise it spans 1 to 100. The
    /// section buttons are rebuilt only when the JSON text of the sections changes.
    /// </summary>
    public static readonly string Html =
        "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1,maximum-scale=1\">\n" +
        "<title>Teleprompter remote</title>" + Style + "</head><body>\n" +
        "<h1 id=\"script\">BrameMex Teleprompter</h1>\n" +
        "<div class=\"state\"><b id=\"st\">...</b><div class=\"muted\" id=\"sp\"></div><div class=\"muted\" id=\"pos\"></div>\n" +
        "<div class=\"muted\" id=\"tm\"></div><div class=\"bar\"><i id=\"pr\"></i></div></div>\n" +
        "<div class=\"grid\">\n" +
        "  <button class=\"big\" id=\"play\" onclick=\"go('PlayPause')\">Play / Pause</button>\n" +
        "  <button onclick=\"go('Slower')\">Slower</button><button onclick=\"go('Countdown')\">Countdown</button><button onclick=\"go('Faster')\">Faster</button>\n" +
        "  <button onclick=\"go('PreviousSection')\">Section up</button><button onclick=\"go('Stop')\">Stop</button><button onclick=\"go('NextSection')\">Section down</button>\n" +
        "  <button onclick=\"go('LineUp')\">Back</button><button onclick=\"go('Reverse')\">Reverse</button><button onclick=\"go('LineDown')\">Forward</button>\n" +
        "  <button onclick=\"go('FontSmaller')\">Text smaller</button><button onclick=\"go('Blackout')\">Blank</button><button onclick=\"go('FontLarger')\">Text larger</button>\n" +
        "  <button onclick=\"go('ToTop')\">To start</button><button onclick=\"go('ToggleVoice')\">Voice</button><button onclick=\"go('ToggleMirror')\">Mirror</button>\n" +
        "  <button onclick=\"go('Scratch')\">Scratch that</button><button onclick=\"go('VoiceHold')\">Hold</button><button onclick=\"go('VoiceResume')\">Go on</button>\n" +
        "</div>\n" +
        "<div class=\"muted\" id=\"sl\">Speed</div><input type=\"range\" id=\"speed\" min=\"1\" max=\"100\" step=\"1\" oninput=\"speed(this.value)\">\n" +
        "<div class=\"muted\">Sections</div><div class=\"sections\" id=\"secs\"></div>\n" +
        "<script>\n" +
        "let busy=false,lastSecs=\"\";\n" +
        "async function call(u){try{const r=await fetch(u,{cache:\"no-store\"});if(r.status==403){location.href=\"/\";return null}const j=await r.json();if(j.ok)show(j.data);return j}catch(e){document.getElementById('st').textContent='Not connected'}}\n" +
        "function go(a){if(navigator.vibrate)navigator.vibrate(15);call('/api/do?a='+encodeURIComponent(a))}\n" +
        "let t=null;function speed(v){busy=true;clearTimeout(t);t=setTimeout(()=>{call('/api/speed?v='+v).then(()=>busy=false)},120)}\n" +
        "function show(s){if(!s||!s.state)return;\n" +
        "  document.getElementById('script').textContent=s.script;document.getElementById('st').textContent=s.state+(s.blackout?' (blank)':'');\n" +
        "  document.getElementById('sp').textContent=s.speedText;document.getElementById('pos').textContent=s.position;\n" +
        "  document.getElementById('tm').textContent=s.elapsed+(s.remaining?'   left '+s.remaining:'');\n" +
        "  document.getElementById('pr').style.width=(s.progress*100)+'%';\n" +
        "  const p=document.getElementById('play');p.className='big'+(s.playing?' playing':'');p.textContent=s.playing?'Pause':'Play';\n" +
        "  const r=document.getElementById('speed');const wpm=s.unit=='WordsPerMinute';\n" +
        "  r.min=wpm?20:1;r.max=wpm?400:100;if(!busy)r.value=wpm?s.wpm:s.speed;document.getElementById('sl').textContent=wpm?'Words a minute':'Speed';\n" +
        "  const key=JSON.stringify(s.sections);if(key!==lastSecs){lastSecs=key;const d=document.getElementById('secs');d.innerHTML='';\n" +
        "    s.sections.forEach(x=>{const b=document.createElement('button');b.textContent=x.Title+'  ('+x.Time+')';b.dataset.i=x.Index;b.onclick=()=>call('/api/section?i='+x.Index);d.appendChild(b)})}\n" +
        "  document.querySelectorAll('#secs button').forEach(b=>b.classList.toggle('cur',+b.dataset.i===s.section));}\n" +
        "call('/api/status');setInterval(()=>call('/api/status'),700);\n" +
        "</script></body></html>";
}
