/*
 * Builds JavaScript source strings for the host to run inside the embedded page, and parses the
 * short pipe-separated strings those scripts return. Most builders wrap their code in a
 * self-invoking function with try/catch, so failures come back as 'err|message' rather than as
 * exceptions. The host unwraps the returned JSON literal with UnwrapJson and reads fields with
 * ActionOf, PersistLenOf, ContentProbeNumber and the Is* checks. The scripts share state through
 * window globals prefixed __zp_: WeekModuleScript defines the meta cache and a 1.2 s tick that
 * calls __zp_weekBuild, WeekGridScript supplies __zp_buildWeek behind it, and CardSkinScript
 * publishes __zp_applyBarGlass, which the view bar calls whenever it moves.
 */
using System;
using System.Globalization;

namespace SydaLor
{
    // JS 注入常量 / 脚本构建 / 状态解析；纯文本逻辑，无 WPF 依赖，便于单测
    internal static class AuthBridge
    {
        /// <summary>
        /// Key of the token in sessionStorage. BridgeScript, WeekModuleScript and DataFetchScript
        /// spell this key out literally instead of using the constant, so a rename has to change
        /// those strings as well.
        /// </summary>
        public const string SessionTokenKey = "lp_token";

        /// <summary>
        /// Key of the token copy kept in localStorage. ViewSwitchBarScript reads it through this
        /// constant, while BridgeScript, CardAuthStateScript and AuthWatchScript write the same key
        /// as a literal.
        /// </summary>
        public const string PersistTokenKey = "lp_widget_token";

        /// <summary>
        /// localStorage key that ShareProbeWriteScript sets and ShareProbeReadScript reports back,
        /// or reports as MISSING when it is absent or empty.
        /// </summary>
        public const string ShareProbeKey = "__zp_share_probe";

        /// <summary>
        /// sessionStorage counterpart of ShareProbeKey. The write and read probes use the two keys
        /// together, so one call shows which storage kept the value.
        /// </summary>
        public const string TabProbeKey = "__zp_tab_probe";

        /// <summary>
        /// Message that the keydown hook from EscCloseHookScript posts to the host when Escape is
        /// pressed.
        /// </summary>
        public const string CloseMessage = "zp-close";

        /// <summary>
        /// localStorage key that GuideSuppressScript sets to '1' and ShellStateProbeScript reports
        /// as its flag field.
        /// </summary>
        public const string GuideSeenKey = "lp_widget_guide_seen";

        /// <summary>
        /// Id of the style element that CardLayoutScript creates once and then overwrites. Repeated
        /// calls therefore replace the layout rules instead of stacking them.
        /// </summary>
        public const string LayoutStyleId = "__zp_card_layout";

        /// <summary>
        /// Id of the floating today/week button bar. ViewSwitchBarScript uses its presence to
        /// return 'dup', and the skin, geometry and gap probes look it up by this id.
        /// </summary>
        public const string ViewBarId = "__zp_viewbar";

        /// <summary>
        /// Id of the fixed full-screen wallpaper div. CardSkinScript creates or removes it, and
        /// HideWallLayerScript hides it.
        /// </summary>
        public const string WallLayerId = "__zp_wg_wall";

        /// <summary>
        /// Id of the rebuilt week grid; its style element gets this id plus '_style'. WeekGridCss
        /// hard-codes '#__zp_wg' in every selector, so the CSS and this constant must change
        /// together.
        /// </summary>
        public const string WeekGridId = "__zp_wg";

        /// <summary>
        /// Colour WeekModuleScript assigns to a course when neither its attendee nor the course
        /// itself supplies one.
        /// </summary>
        public const string AttendeeColorFallback = "#4ECDC4";

        /// <summary>
        /// Id of the two-day off-screen host added by WeekGridFixtureScript; its presence makes a
        /// repeat call return 'exists'.
        /// </summary>
        public const string WeekFixtureId = "__zp_wg_fixture";

        /// <summary>
        /// Id of the three-day off-screen host added by WeekFixture2Script and removed by
        /// WeekFixture2CleanupScript.
        /// </summary>
        public const string WeekFixture2Id = "__zp_wg_fixture2";

        /// <summary>
        /// Id of the skin style element. CardAuthStateScript and __zp_skinEnsure both treat the
        /// skin as missing when this element holds fewer than 64 characters.
        /// </summary>
        public const string SkinStyleId = "__zp_card_skin";

        /// <summary>
        /// Shortcut that derives the login address from the widget URL in the current
        /// configuration.
        /// </summary>
        public static string LoginUrl()
        {
            return LoginUrl(Config.Current.Url);
        }

        // 由 widget 实际承载页推导 /login?redirect=<widget_path>，host 以承载页为准（换环境无需改码）
        public static string LoginUrl(string widgetUrl)
        {
            // Any exception from parsing lands in the catch and yields the fixed fallback. This
            // covers a null, relative or malformed widgetUrl.
            try
            {
                // Only the scheme and authority of the widget URL are kept. Its query and fragment
                // are dropped, and its path becomes the redirect target.
                var u = new Uri(widgetUrl);
                var path = u.AbsolutePath;
                if (string.IsNullOrEmpty(path) || path == "/")
                {
                    path = "/widget";
                }
                // EscapeDataString encodes the slashes as well, so '/widget' becomes '%2Fwidget'
                // and the whole path travels as a single query value. The port appears only when
                // it differs from the scheme default, because Authority omits default ports.
                return u.Scheme + "://" + u.Authority + "/login?redirect=" + Uri.EscapeDataString(path);
            }
            catch (Exception ex)
            {
                // The failure is logged before returning, so a bad configured URL still leaves a
                // usable login address.
                Log.Error("推导登录页地址失败，回退默认值", ex);
                // The fallback uses the same redirect shape as the derived form, with the path
                // already escaped.
                return "https://widget.example/login?redirect=%2Fwidget";
            }
        }

        /// <summary>
        /// Returns "action|sessionLen|persistLen". A session token always wins: when it differs
        /// from the persisted one it overwrites it and reports 'bridged'. After copying, the
        /// persisted length equals the session length, so both fields carry s.length. 'same' means
        /// the two are equal, 'logged' means only the persisted token exists, and 'anonymous' means
        /// neither does. PersistLenOf reads the third field. The error form reports both lengths
        /// as -1 (read failed) and has a fourth field holding the message.
        /// </summary>
        public static string BridgeScript()
        {
            // getItem returns null for a missing key and '||' maps null to '', so a stored empty
            // string counts as missing. With session token 'abc' and nothing persisted, the script
            // copies it and returns 'bridged|3|3'.
            return "(function(){try{var K1='lp_token',K2='lp_widget_token';"
                 + "var s=window.sessionStorage.getItem(K1)||'';"
                 + "var l=window.localStorage.getItem(K2)||'';"
                 + "if(s){if(s!==l){window.localStorage.setItem(K2,s);return 'bridged|'+s.length+'|'+s.length;}"
                 + "return 'same|'+s.length+'|'+l.length;}"
                 + "if(l){return 'logged|0|'+l.length;}"
                 + "return 'anonymous|0|0';}"
                 + "catch(e){return 'err|-1|-1|'+e.message;}})()";
        }

        /// <summary>
        /// Diagnostic for the login page's QR panel. It returns
        /// 'qr|path|img=|len=|data=|expired=|h1=|qrs=|qrp=|webLeft=|title=', where data=1 means the
        /// image src starts with a data:image URI.
        /// </summary>
        public static string QrStateScript()
        {
            // webLeft counts occurrences of the same fragment that LoginTextFixScript rewrites, as
            // split length minus one. A value of 0 therefore means no unrewritten text remains,
            // and -1 means reading the body text threw.
            return "(function(){try{"
                 + "var img=document.querySelector('.qr-img')||document.querySelector('img[alt*=\"扫码\"]');"
                 + "var ex=document.querySelector('.qr-expired-tip')||document.querySelector('.qr-expired');"
                 + "var src=img?(img.getAttribute('src')||''):'';"
                 + "return 'qr|'+(location.pathname+location.search)"
                 + "+'|img='+(img?1:0)+'|len='+src.length"
                 + "+'|data='+((src.indexOf('data:image')===0)?1:0)"
                 + "+'|expired='+(ex?1:0)"
                 + "+'|h1='+(function(){var h=document.querySelector('.brand h1');return h?(h.textContent||'').trim():'-';})()"
                 + "+'|qrs='+(function(){var q=document.querySelector('.qr-tip-sub');return q?(q.textContent||'').trim():'-';})()"
                 + "+'|qrp='+(function(){var q=document.querySelector('.qr-tip');return q?(q.textContent||'').trim():'-';})()"
                 + "+'|webLeft='+(function(){try{var t=document.body?document.body.innerText:'';return t.split('网页').length-1;}catch(e){return -1;}})()"
                 + "+'|title='+(document.title||'');"
                 + "}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Injects compact sizing for the login card, only on paths starting with /login. The
        /// script returns no status value.
        /// </summary>
        public static string LoginCompactCssScript()
        {
            // Every rule carries !important, so these sizes win over the page's own declarations
            // regardless of stylesheet order.
            var css =
                ".login-page{padding:12px!important;}" +
                ".login-card{width:100%!important;max-width:352px!important;padding:18px 18px 14px!important;border-radius:14px!important;}" +
                ".logo-img{width:46px!important;height:46px!important;border-radius:12px!important;margin:0 auto 8px!important;}" +
                ".brand{margin-bottom:10px!important;}" +
                ".sub{font-size:12px!important;margin:4px 0 0!important;}" +
                ".brand h1{font-size:17px!important;}" +
                ".idle-alert{margin-bottom:10px!important;}" +
                ".qr-panel{padding:4px 0 2px!important;}" +
                ".qr-box{width:168px!important;height:168px!important;margin:0 auto 10px!important;border-radius:12px!important;}" +
                ".qr-img{width:154px!important;height:154px!important;}" +
                ".qr-tip{font-size:12px!important;}" +
                ".qr-tip-sub{font-size:11px!important;margin:0 0 6px!important;}" +
                ".complete-title{font-size:15px!important;}" +
                ".complete-sub{font-size:11px!important;margin:0 0 8px!important;}" +
                ".hint{font-size:11px!important;margin:8px 0 0!important;}";
            // go() looks the style element up by id and creates it only when it is missing, so
            // each run rewrites the same element. It runs at DOMContentLoaded, or at once if
            // parsing is done, and again at 80 ms and 700 ms. A removed style element is recreated
            // and the title is reset on each run. The CSS is escaped because it sits inside a
            // single-quoted JS literal.
            return "(function(){try{"
                 + "if(location.pathname.indexOf('/login')!==0){return;}"
                 + "function go(){var st=document.getElementById('__zp_login_compact');"
                 + "if(!st){st=document.createElement('style');st.id='__zp_login_compact';"
                 + "(document.head||document.documentElement).appendChild(st);}"
                 + "st.textContent='" + AuthBridge.EscapeForJsSingleQuoted(css) + "';"
                 + "try{document.title='知派课表 · 桌面卡';}catch(e){}}"
                 + "if(document.readyState==='loading'){"
                 + "document.addEventListener('DOMContentLoaded',go);}else{go();}"
                 + "setTimeout(go,80);setTimeout(go,700);"
                 + "}catch(e){}})()";
        }

        /// <summary>
        /// Rewrites visible login-page wording in text nodes and in the document title, and keeps
        /// doing so as the page renders. It returns 'fix|count', 'live|count' on a repeat call,
        /// 'skip' off /login, or 'err|message'.
        /// </summary>
        public static string LoginTextFixScript()
        {
            // M is applied in order, with whole sentences listed before the two short generic
            // pairs, so a full sentence is replaced as a unit before the generic pairs could
            // rewrite part of it. split/join replaces every occurrence. A node is written only
            // when its value changed, so the observer's own characterData events find nothing left
            // to do and the loop settles. Timers, the 800 ms interval and the observer keep
            // running after navigation away from /login; fix() simply returns 0 there.
            return ("(function(){try{if(location.pathname.indexOf('/login')!==0){return 'skip';}"
                 + "var M=[['注册后使用同一账号体系，网页端','注册后使用同一账号体系，桌面卡'],"
                 + "['网页端使用同一账号体系','桌面卡使用同一账号体系'],"
                 + "['登录成功，网页端为会员专属','登录成功，桌面卡为会员专属'],"
                 + "['打开「知派课表」小程序即可登录网页端','打开「知派课表」小程序即可登录桌面卡'],"
                 + "['知派课表 · 网页版','知派课表 · 桌面卡'],"
                 + "['网页端','桌面卡'],"
                 + "['网页版','桌面卡']];"
                 + "function fix(){"
                 + "try{if(location.pathname.indexOf('/login')!==0){return 0;}}catch(e){}"
                 + "var root=document.body;if(!root){return 0;}"
                 + "var w=document.createTreeWalker(root,NodeFilter.SHOW_TEXT,null,false);var n,c=0;"
                 + "while((n=w.nextNode())){var v=n.nodeValue;if(!v||v.indexOf('网页')<0){continue;}"
                 + "for(var i=0;i<M.length;i++){if(v.indexOf(M[i][0])>=0){"
                 + "v=v.split(M[i][0]).join(M[i][1]);}}"
                 + "if(v!==n.nodeValue){n.nodeValue=v;c++;}}"
                 + "try{if(document.title.indexOf('网页版')>=0){"
                 + "document.title=document.title.split('网页版').join('桌面卡');}}catch(e){}"
                 + "window.__zp_login_text_fixed=c;return c;}"
                 + "if(window.__zp_login_fix_obs){return 'live|'+fix();}"
                 + "if(document.readyState==='loading'){"
                 + "document.addEventListener('DOMContentLoaded',fix);}else{fix();}"
                 + "var obs=new MutationObserver(function(){try{fix();setTimeout(fix,0);}catch(e){}});"
                 + "obs.observe(document.documentElement,{childList:true,subtree:true,characterData:true});"
                 + "window.__zp_login_fix_obs=obs;"
                 + "setTimeout(fix,80);setTimeout(fix,700);setTimeout(fix,2000);setTimeout(fix,4000);"
                 + "if(!window.__zp_login_fix_iv){"
                 + "window.__zp_login_fix_iv=setInterval(function(){try{fix();}catch(e){}},800);}"
                 + "return 'fix|'+(window.__zp_login_text_fixed||0);"
                 + "}catch(e){return 'err|'+e.message;}})()");
        }

        /// <summary>
        /// Clicks the account-login switch on the login page. It returns 'clicked', 'not-found',
        /// 'not-login' or 'err|message'.
        /// </summary>
        public static string LoginAcctOpenScript()
        {
            // Only leaf elements (no element children) are compared, so a container whose text
            // merely includes the label is skipped. Whitespace is stripped before the exact match,
            // and the first match in document order is clicked.
            return "(function(){try{if(location.pathname.indexOf('/login')!==0){return 'not-login';}"
                 + "var all=document.querySelectorAll('span,a,div,button,p');"
                 + "for(var i=0;i<all.length;i++){var e=all[i];"
                 + "if(e.children&&e.children.length){continue;}"
                 + "var t=(e.textContent||'').replace(/\\s+/g,'').trim();"
                 + "if(t==='使用账号登录'||t==='账号登录'){e.click();return 'clicked';}}"
                 + "return 'not-found';}"
                 + "catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Read-only dump of the page as text. It returns 'TEXT|n=count' followed by one line per
        /// item: 'T:' for each non-empty text node, 'I[type] ph= val=' for each input or textarea
        /// with its current value, and 'L:' for each label.
        /// </summary>
        public static string LoginTextDumpScript()
        {
            // Runs of whitespace collapse to one space before each text node is trimmed. A
            // whitespace-only node is therefore skipped rather than listed as empty.
            return ("(function(){try{var out=[];"
                 + "var w=document.createTreeWalker(document.body,NodeFilter.SHOW_TEXT,null,false);var n;"
                 + "while((n=w.nextNode())){var v=(n.nodeValue||'').replace(/\\s+/g,' ').trim();"
                 + "if(v){out.push('T: '+v);}}"
                 + "var ins=document.querySelectorAll('input,textarea');"
                 + "for(var i=0;i<ins.length;i++){out.push('I['+(ins[i].type||'')+'] ph='+(ins[i].placeholder||'')+' val='+(ins[i].value||''));}"
                 + "var ls=document.querySelectorAll('label');"
                 + "for(var i=0;i<ls.length;i++){var lt=(ls[i].textContent||'').replace(/\\s+/g,' ').trim();if(lt){out.push('L: '+lt);}}"
                 + "return 'TEXT|n='+out.length+'\\n'+out.join('\\n');}"
                 + "catch(e){return 'err|'+e.message;}})()");
        }

        /// <summary>
        /// Stores one value in both storages so that ShareProbeReadScript can later show which of
        /// them kept it.
        /// </summary>
        public static string ShareProbeWriteScript(string value)
        {
            // The value is spliced into single-quoted JS literals, so quotes and backslashes must
            // be escaped first. Newlines become spaces.
            var v = EscapeForJsSingleQuoted(value);
            // Returns 'write-ok', or 'err|message' when either storage throws, for example when
            // storage access is denied.
            return "(function(){try{"
                 + "window.localStorage.setItem('" + ShareProbeKey + "','" + v + "');"
                 + "window.sessionStorage.setItem('" + TabProbeKey + "','" + v + "');"
                 + "return 'write-ok';}"
                 + "catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Returns 'localStorage=value|sessionStorage=value', with MISSING for any key that is
        /// absent or empty.
        /// </summary>
        public static string ShareProbeReadScript()
        {
            return "(function(){try{var l=window.localStorage.getItem('" + ShareProbeKey + "')||'MISSING';"
                 + "var s=window.sessionStorage.getItem('" + TabProbeKey + "')||'MISSING';"
                 + "return 'localStorage='+l+'|sessionStorage='+s;}"
                 + "catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Plain token check without the login-form fields.
        /// </summary>
        public static string CardAuthStateScript()
        {
            return CardAuthStateScript(false);
        }

        // 轮询用：pane=同页继续输入；form=整页仍停在登录表单 → 判为未登录
        public static string CardAuthStateScript(bool withPane)
        {
            // The short form returns 'logged|len', 'anonymous|0' or 'err|0'. IsLoggedIn and
            // IsAnonymous read only the prefix, so the error form counts as neither.
            if (!withPane)
            {
                return "(function(){try{var l=window.localStorage.getItem('lp_widget_token')||'';"
                     + "return (l.length>0?'logged|'+l.length:'anonymous|0');}"
                     + "catch(e){return 'err|0';}})()";
            }
            // form=1 when some password input has a non-zero rectangle, meaning it is rendered.
            // Otherwise the body text is searched for either login label. pane only tests whether
            // .login-pane exists. skin=1 needs both window.__zp_skinCss and a skin style element
            // of at least 64 characters. Example: 'anonymous|0|pane=0|form=1|skin=1'. The error
            // form keeps every key at 0, so ShowsLoginForm returns false for it.
            return "(function(){try{var l=window.localStorage.getItem('lp_widget_token')||'';"
                 + "var pane=document.querySelector('.login-pane')?1:0;"
                 + "var form=0;"
                 + "var pws=document.querySelectorAll('input[type=password]');"
                 + "for(var i=0;i<pws.length;i++){var e=pws[i];"
                 + "var r=e.getBoundingClientRect();"
                 + "  if(r.width>0&&r.height>0){form=1;break;}}"
                 + "if(!form){var t=document.body?document.body.innerText:'';"
                 + "  if(t&&(t.indexOf('账号登录')>=0||t.indexOf('记住登录')>=0)){form=1;}}"
                 + "var sk=window.__zp_skinCss?1:0;"
                 + "var st=document.getElementById('" + SkinStyleId + "');"
                 + "if(!st||!st.textContent||st.textContent.length<64){sk=0;}"
                 + "var base=(l.length>0?'logged|'+l.length:'anonymous|0');"
                 + "return base+'|pane='+pane+'|form='+form+'|skin='+sk;}"
                 + "catch(e){return 'err|0|pane=0|form=0|skin=0';}})()";
        }

        // 是否需要把登录表单交给用户填写：整页登录表单 + loginPane 都算
        public static bool ShowsLoginForm(string state)
        {
            // An empty or null state counts as no form to show.
            if (string.IsNullOrEmpty(state))
            {
                return false;
            }
            // Case-insensitive substring test on either flag. 'logged|40|pane=0|form=1|skin=0'
            // gives true, while the short form 'logged|40' has no flags and gives false.
            return state.IndexOf("pane=1", StringComparison.OrdinalIgnoreCase) >= 0
                || state.IndexOf("form=1", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Prefix test on the state string; 'err|0' and empty input give false.
        /// </summary>
        public static bool IsAnonymous(string state)
        {
            // 'anonymous|0' and 'Anonymous|0|pane=1|...' both match, because the comparison
            // ignores case.
            return !string.IsNullOrEmpty(state) && state.StartsWith("anonymous", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefix test; true for both 'logged|57' and 'logged|57|pane=0|form=0|skin=1'.
        /// </summary>
        public static bool IsLoggedIn(string state)
        {
            return !string.IsNullOrEmpty(state) && state.StartsWith("logged", StringComparison.OrdinalIgnoreCase);
        }

        // 压制引导：写 seen 标记 + 隐藏引导蒙层/footer/刷新按钮
        public static string GuideSuppressScript()
        {
            // Reuses one style element with id '__zp_shell_style', whose length
            // ShellStateProbeScript reports. Writing the seen flag before styling means a storage
            // exception returns 'err' and skips the CSS.
            return "(function(){try{"
                 + "window.localStorage.setItem('" + GuideSeenKey + "','1');"
                 + "var id='__zp_shell_style';var st=document.getElementById(id);"
                 + "if(!st){st=document.createElement('style');st.id=id;"
                 + "(document.head||document.documentElement).appendChild(st);}"
                 + "st.textContent='.guide-mask{display:none!important}"
                 + ".footer{display:none!important}"
                 + ".refresh-btn{display:none!important}';"
                 + "return 'guide-suppressed';}"
                 + "catch(e){return 'err|'+e.message;}})()";
        }

        // 状态监听脚本：每 1.5s 把 token 长度 / 登录表单可见性 / 卡片高度 / 可视高度回发 C#
        public static string AuthWatchScript()
        {
            // The __zp_auth_watch flag makes a second injection return 'dup' without a second
            // interval. The first tick always posts, because last starts as ''. Later ticks post
            // only when the token length, pane flag, card height or viewport height changes, for
            // example 'zp-auth|0|1|h=-1|vh=600' with no card present. Here pane() requires a
            // rendered .login-pane or visible password input, unlike CardAuthStateScript, which
            // only tests presence. Outside the host, postMessage throws and the tick is silently
            // skipped.
            return "(function(){try{if(window.__zp_auth_watch){return 'dup';}window.__zp_auth_watch=true;"
                 + "function len(){try{return (window.localStorage.getItem('lp_widget_token')||'').length;}catch(e){return 0;}}"
                 + "function pane(){try{"
                 + "  var p=document.querySelector('.login-pane');"
                 + "  if(p){var r=p.getBoundingClientRect();if(r.width>0&&r.height>0){return 1;}}"
                 + "  var pws=document.querySelectorAll('input[type=password]');"
                 + "  for(var i=0;i<pws.length;i++){var q=pws[i].getBoundingClientRect();"
                 + "    if(q.width>0&&q.height>0){return 1;}}"
                 + "  return 0;}catch(e){return 0;}}"
                 + "var last='';"
                 + "function cardH(){try{var c=document.querySelector('.widget-card');"
                 + "  if(!c){return -1;}return Math.ceil(c.getBoundingClientRect().height);}catch(e){return -1;}}"
                 + "setInterval(function(){"
                 + "var n=len();var p=pane();var ch=cardH();"
                 + "var vh=window.innerHeight||0;"
                 + "var k=n+'|'+p+'|'+ch+'|'+vh;"
                 + "if(k!==last){last=k;"
                 + "try{window.chrome.webview.postMessage('zp-auth|'+n+'|'+p+'|h='+ch+'|vh='+vh);}catch(e){}}}"
                 + ",1500);"
                 + "return 'watch-on';}"
                 + "catch(e){return 'err|'+e.message;}})()";
        }

        // 桌面卡专用布局：紧凑周视图，隐藏 footer 与引导蒙层
        public static string CardLayoutScript(double radiusDip, double paddingDip)
        {
            // Fmt keeps invariant decimals: 12 becomes '12' and 12.5 becomes '12.5'.
            var r = Fmt(radiusDip);
            // Fmt rounds to three decimals, so 0.12345 becomes '0.123'.
            var p = Fmt(paddingDip);
            // The card's 46px bottom padding is the value ViewBarGeometryScript subtracts from the
            // card bottom when it checks whether the floating bar covers content. The week grid is
            // forced into two columns.
            var css =
                "html,body,#app{margin:0!important;padding:0!important;background:transparent!important;}" +
                ".widget-page{min-height:0!important;height:auto!important;display:block!important;padding:" + p + "px!important;background:transparent!important;}" +
                ".widget-card{width:100%!important;max-width:100%!important;max-height:none!important;overflow:visible!important;border-radius:" + r + "px!important;box-shadow:none!important;padding:8px 8px 46px!important;border:none!important;}" +
                ".topbar{margin-bottom:6px!important;}" +
                ".week-grid{display:grid!important;grid-template-columns:1fr 1fr!important;gap:6px!important;}" +
                ".day-card{padding:6px 8px!important;}" +
                ".day-head{margin-bottom:4px!important;}" +
                ".day-name{font-size:12px!important;}" +
                ".day-date{font-size:10px!important;}" +
                ".chip-list{gap:3px!important;}" +
                ".chip{padding:3px 6px!important;}" +
                ".chip-name{font-size:11px!important;}" +
                ".chip-time{font-size:10px!important;}" +
                ".footer{display:none!important;}" +
                ".guide-mask{display:none!important;}";
            // Inline body zoom is cleared before styling. ShellStateProbeScript reports the
            // remaining zoom, 1 when none is set. Returns 'layout-applied|r=..|p=..' echoing the
            // formatted values.
            return "(function(){try{"
                 + "if(document.body&&document.body.style.zoom){document.body.style.zoom='';}"
                 + "var id='" + LayoutStyleId + "';var st=document.getElementById(id);"
                 + "if(!st){st=document.createElement('style');st.id=id;(document.head||document.documentElement).appendChild(st);}"
                 + "st.textContent='" + css + "';"
                 + "return 'layout-applied|r=" + r + "|p=" + p + "';}"
                 + "catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Caps the card height and lets it scroll vertically. Inline properties with priority
        /// 'important' beat the stylesheet rules CardLayoutScript wrote.
        /// </summary>
        public static string CardOverflowScript(double maxHeightDip)
        {
            // Returns 'no-card' when no .widget-card exists yet, so the host can retry after
            // render.
            return "(function(){try{var c=document.querySelector('.widget-card');if(!c){return 'no-card';}"
                 + "c.style.setProperty('max-height','" + Fmt(maxHeightDip) + "px','important');"
                 + "c.style.setProperty('overflow-y','auto','important');"
                 + "return 'overflow-on';}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Returns 'ok|width|height' of the card rounded up to whole pixels, 'none|0|0' without a
        /// card, or 'err|0|0'.
        /// </summary>
        public static string WidgetMetricsScript()
        {
            // Math.ceil rounds up, so a 320.2px card reports 321 and a window sized from this
            // value does not clip the card.
            return "(function(){try{var c=document.querySelector('.widget-card');if(!c){return 'none|0|0';}"
                 + "var r=c.getBoundingClientRect();"
                 + "return 'ok|'+Math.ceil(r.width)+'|'+Math.ceil(r.height);}"
                 + "catch(e){return 'err|0|0';}})()";
        }

        // 视图切换：点分段器「今日/周视图」按钮；view = "today" 或 "week"
        public static string ViewScript(string view)
        {
            // Only 'today' (ignoring case) selects the first segment button. Any other value,
            // including null or 'Week', selects the second.
            var idx = string.Equals(view, "today", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
            // Returns 'no-seg|n' with fewer than two segment buttons, and 'already' when the
            // target is already active. After a click, if the view bar's mark function exists, it
            // runs again at 350 ms and 1000 ms so the bar highlight follows the page's own active
            // class.
            return "(function(){try{var b=document.querySelectorAll('.seg-item');"
                 + "if(b.length<2){return 'no-seg|'+b.length;}var t=b[" + idx + "];"
                 + "var a=document.querySelector('.seg-item.active');"
                 + "if(a===t){return 'already';}t.click();"
                 + "if(window.__zp_vb_mark){setTimeout(function(){try{window.__zp_vb_mark();}catch(e){}},350);setTimeout(function(){try{window.__zp_vb_mark();}catch(e){}},1000);}"
                 + "return 'clicked|'+(t.textContent||'');}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Returns 'login-pane' when that element exists, otherwise 'other'.
        /// </summary>
        public static string LoginPaneProbeScript()
        {
            return "(function(){try{var p=document.querySelector('.login-pane');return p?'login-pane':'other';}catch(e){return 'err';}})()";
        }

        /// <summary>
        /// rows counts lesson rows plus chips. text is the body text length after removing
        /// whitespace and ideographic spaces (U+3000). Example:
        /// 'content|rows=4|text=86|pane=0|vw=360|vh=520'.
        /// </summary>
        public static string ContentProbeScript()
        {
            // The probe string is parsed with ContentProbeNumber and judged by
            // ContentProbeHasContent.
            return "(function(){try{"
                 + "var rows=document.querySelectorAll('.lesson-row,.chip').length;"
                 + "var t=document.body?(document.body.innerText||''):'';"
                 + "t=t.replace(/[\\s\\u3000]+/g,'');"
                 + "var pane=document.querySelector('.login-pane')?1:0;"
                 + "return 'content|rows='+rows+'|text='+t.length+'|pane='+pane+'|vw='+(window.innerWidth||0)+'|vh='+(window.innerHeight||0);"
                 + "}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Reads the integer after the first 'key=' in a probe string. For
        /// 'content|rows=3|text=120|pane=0' with key 'text', it returns 120.
        /// </summary>
        public static int ContentProbeNumber(string probe, string key)
        {
            // Null or empty input yields 0, the same value as a missing key.
            if (string.IsNullOrEmpty(probe) || string.IsNullOrEmpty(key))
            {
                return 0;
            }
            // Only the first occurrence is used, and the search is ordinal. The match is a plain
            // substring, so the key plus '=' must not appear inside an earlier field.
            var i = probe.IndexOf(key + "=", StringComparison.Ordinal);
            if (i < 0)
            {
                return 0;
            }
            // start points just past the '='. For 'rows=3', i is at 'r' and start is i plus 4 plus
            // 1.
            var start = i + key.Length + 1;
            var j = start;
            // Only ASCII digits are consumed. A '-' stops the scan, so 'rows=-1' reads no digits.
            while (j < probe.Length && probe[j] >= '0' && probe[j] <= '9')
            {
                j++;
            }
            // No digits after the '=' yields 0.
            if (j <= start)
            {
                return 0;
            }
            // A digit run too large for int fails TryParse and also yields 0.
            int n;
            return int.TryParse(probe.Substring(start, j - start), out n) ? n : 0;
        }

        /// <summary>
        /// True when the page shows schedule content or enough text to count as rendered.
        /// </summary>
        public static bool ContentProbeHasContent(string probe)
        {
            // Error probes count as no content.
            if (string.IsNullOrEmpty(probe) || probe.StartsWith("err|", StringComparison.Ordinal))
            {
                return false;
            }
            // A single row or chip is enough. Without rows, text must exceed 10 characters:
            // text=11 passes, text=10 does not.
            return ContentProbeNumber(probe, "rows") > 0 || ContentProbeNumber(probe, "text") > 10;
        }

        // 课程色/校内外元数据模块：拉取课表与学员，按「课名|时间」与课名缓存颜色与是否校外；
        // 今日视图课名前加色点；周视图时定时按需重建周网格
        public static string WeekModuleScript()
        {
            // metaKick fetches once, setting __zp_meta to ready:false first so calls made
            // meanwhile return 'pending'. A fetch or JSON failure turns into [], so meta still
            // becomes ready with empty maps. A meta left at ready:false by other scripts makes
            // metaKick return 'pending' without fetching. resolve tries 'name|time' in byKey, then
            // byName unless mixed, then whether the time is a school time. The 1.2 s tick
            // decorates today rows and, in week view, calls __zp_weekBuild when no rebuilt grid
            // exists, or one built without meta now that meta is ready. Rebuilds are throttled to
            // one per 3000 ms.
            return "(function(){try{var WG='" + WeekGridId + "';var DCOL='" + AttendeeColorFallback + "';"
                 + "window.__zp_metaStatus=function(){try{var m=window.__zp_meta;"
                 + "  if(!m){return 'none';}return m.ready?'ready':'pending';}catch(e){return 'err';}};"
                 + "window.__zp_metaKick=function(){try{"
                 + "  var m=window.__zp_meta;"
                 + "  if(m&&m.ready){return 'cached';}"
                 + "  if(m&&!m.ready){return 'pending';}"
                 + "  var tk='';"
                 + "  try{tk=sessionStorage.getItem('lp_token')||localStorage.getItem('lp_widget_token')||'';}catch(e){}"
                 + "  if(!tk){return 'no-token';}"
                 + "  window.__zp_meta={ready:false};"
                 + "  var api='https://api.widget.example/api';"
                 + "  function get(p){return fetch(api+p,{headers:{Authorization:'Bearer '+tk}})"
                 + "    .then(function(r){return r.json();}).catch(function(){return [];});}"
                 + "  Promise.all([get('/courses'),get('/attendees')]).then(function(res){try{"
                 + "    var cs=(res[0]&&res[0].length)?res[0]:[];var as=(res[1]&&res[1].length)?res[1]:[];"
                 + "    var acol={};"
                 + "    for(var i=0;i<as.length;i++){var a=as[i];if(a&&a.id){acol[a.id]=a.color||'';}}"
                 + "    var byKey={},byName={},st={};"
                 + "    for(var i2=0;i2<cs.length;i2++){"
                 + "      var c=cs[i2];if(!c||!c.name){continue;}"
                 + "      var isS=(c.groupType==='school');"
                 + "      var col=acol[c.kid]||c.color||DCOL;"
                 + "      var ses=(c.sessions&&c.sessions.length)?c.sessions:[{time:c.time}];"
                 + "      for(var j=0;j<ses.length;j++){"
                 + "        var t=ses[j]?ses[j].time:'';if(!t){continue;}"
                 + "        var k=c.name+'|'+t;"
                 + "        if(!byKey[k]){byKey[k]={out:!isS,color:col};}"
                 + "        if(isS){st[t]=1;}}"
                 + "      var b=byName[c.name];"
                 + "      if(!b){byName[c.name]={school:isS,color:col,mixed:false};}"
                 + "      else{if(b.school!==isS){b.mixed=true;}if(!b.color){b.color=col;}}"
                 + "    }"
                 + "    window.__zp_meta={ready:true,byKey:byKey,byName:byName,schoolTimes:st};"
                 + "  }catch(e2){window.__zp_meta={ready:true,byKey:{},byName:{},schoolTimes:{}};}});"
                 + "  return 'asked';}catch(e){return 'err|'+e.message;}};"
                 + "window.__zp_resolve=function(name,time){try{"
                 + "  var m=window.__zp_meta;if(!m||!m.ready){return null;}"
                 + "  var v=m.byKey[(name||'')+'|'+(time||'')];"
                 + "  if(v){return {out:!!v.out,color:v.color||''};}"
                 + "  var b=m.byName[name||''];"
                 + "  if(b&&!b.mixed){return {out:!b.school,color:b.color||''};}"
                 + "  return {out:!(m.schoolTimes&&m.schoolTimes[time||'']),color:(b?b.color:'')||''};}catch(e){return null;}};"
                 + "window.__zp_decoToday=function(){try{"
                 + "  if(window.__zp_metaStatus()!=='ready'){return 'no-meta';}"
                 + "  var rows=document.querySelectorAll('.lesson-row');var n=0;"
                 + "  for(var i=0;i<rows.length;i++){"
                 + "    var r=rows[i];var nm=r.querySelector('.lesson-name');if(!nm){continue;}"
                 + "    var tEl=r.querySelector('.lesson-time');"
                 + "    var rv=window.__zp_resolve((nm.textContent||'').trim(),(tEl?tEl.textContent:'').trim());"
                 + "    var col=(rv&&rv.color)?rv.color:'';"
                 + "    var ex=r.querySelector('.__zp_who');"
                 + "    if(!col){if(ex&&ex.parentNode){ex.parentNode.removeChild(ex);}continue;}"
                 + "    if(ex){if(ex.getAttribute('data-c')!==col){ex.style.background=col;ex.setAttribute('data-c',col);}continue;}"
                 + "    var d=document.createElement('span');d.className='__zp_who';"
                 + "    d.style.background=col;d.setAttribute('data-c',col);"
                 + "    nm.parentNode.insertBefore(d,nm);n++;"
                 + "  }"
                 + "  return 'deco|'+n+'|rows='+rows.length;}catch(e){return 'err|'+e.message;}};"
                 + "window.__zp_viewIsWeek=function(){try{"
                 + "  var a=document.querySelector('.seg-item.active');"
                 + "  return !!(a&&(a.textContent||'').indexOf('周')>=0);}catch(e){return false;}};"
                 + "window.__zp_tick=function(){try{"
                 + "  window.__zp_metaKick();"
                 + "  window.__zp_decoToday();"
                 + "  if(window.__zp_viewIsWeek()){"
                 + "    var wg=document.getElementById(WG);"
                 + "    var ready=(window.__zp_metaStatus()==='ready');"
                 + "    var grid=document.querySelector('.week-grid:not(.__zp_parked)');"
                 + "    if(grid&&(!wg||(ready&&wg.getAttribute('data-zp-meta')!=='1'))){"
                 + "      var now=Date.now();var last=window.__zp_wgLast||0;"
                 + "      if(now-last>3000){window.__zp_wgLast=now;window.__zp_weekBuild();}"
                 + "    }"
                 + "  }}catch(e){}};"
                 + "if(!window.__zp_tickTimer){"
                 + "  window.__zp_tickTimer=setInterval(function(){try{window.__zp_tick();}catch(e){}},1200);}"
                 + "window.__zp_weekBuild=function(){try{"
                 + "  if(window.__zp_buildWeek){return window.__zp_buildWeek();}"
                 + "  return 'no-core';}catch(e){return 'err|'+e.message;}};"
                 + "return 'module|meta='+window.__zp_metaKick();}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Returns 'meta|status|who=n|wg=0/1'. who is the number of distinct course names in byName
        /// once meta is ready, else 0; status is 'no-module' before WeekModuleScript runs.
        /// </summary>
        public static string MetaStatusScript()
        {
            // The status comes from __zp_metaStatus itself, so it matches what the tick sees.
            return "(function(){try{return 'meta|'+(window.__zp_metaStatus?window.__zp_metaStatus():'no-module')"
                 + "+'|who='+((window.__zp_meta&&window.__zp_meta.ready)?Object.keys(window.__zp_meta.byName||{}).length:0)"
                 + "+'|wg='+(document.getElementById('" + WeekGridId + "')?1:0);}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Runs the week rebuild on demand, or returns 'no-module' when WeekModuleScript has not
        /// defined __zp_weekBuild.
        /// </summary>
        public static string WeekBuildScript()
        {
            // The result passes through unchanged, for example 'already', 'no-grid' or the
            // 'wg|days=..' summary.
            return "(function(){try{if(!window.__zp_weekBuild){return 'no-module';}return window.__zp_weekBuild();}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Runs today-view decoration on demand. 'no-meta' from the module means meta is not ready
        /// yet.
        /// </summary>
        public static string TodayDecoScript()
        {
            // The result is 'deco|inserted|rows=n', where inserted counts only newly added dots,
            // not updated or removed ones.
            return "(function(){try{if(!window.__zp_decoToday){return 'no-module';}return window.__zp_decoToday();}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Lists each lesson row as 'name|time|dot=colour|before=0/1' under a
        /// 'todaywho|n=|withDot=' header. dot=none means no dot; '-' means a dot without a data-c
        /// attribute.
        /// </summary>
        public static string TodayWhoDumpScript()
        {
            // before=1 when the dot sits before the name among the name's siblings, which is where
            // __zp_decoToday inserts it. The sibling scan stops at the name itself.
            return "(function(){try{"
                 + "var rows=document.querySelectorAll('.lesson-row');var out=[];var withDot=0;"
                 + "for(var i=0;i<rows.length;i++){var r=rows[i];"
                 + "  var nm=r.querySelector('.lesson-name');var tm=r.querySelector('.lesson-time');"
                 + "  var dot=r.querySelector('.__zp_who');"
                 + "  var before=0;"
                 + "  if(dot&&nm){var kids=nm.parentNode.childNodes;"
                 + "    for(var k=0;k<kids.length;k++){if(kids[k]===dot){before=1;break;}if(kids[k]===nm){break;}}}"
                 + "  if(dot){withDot++;}"
                 + "  out.push((nm?nm.textContent:'').trim()+'|'+(tm?tm.textContent:'').trim()"
                 + "    +'|dot='+(dot?(dot.getAttribute('data-c')||'-'):'none')+'|before='+before);}"
                 + "return 'todaywho|n='+rows.length+'|withDot='+withDot+'\\n'+out.join('\\n');}"
                 + "catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Static stylesheet for the rebuilt grid. The class names must match those WeekGridScript
        /// creates and the now, next and done classes that __zp_wg_mark toggles.
        /// </summary>
        private static string WeekGridCss()
        {
            // 小方块格子 + 高亮当前时间 + 下一节浅提示 + 已上节略淡
            return "#__zp_wg{width:100%;box-sizing:border-box;padding:2px 4px 6px;}"
                 + "#__zp_wg .__zp_wg_row{display:grid;gap:2px;margin-bottom:5px;align-items:stretch;}"
                 + "#__zp_wg .__zp_wg_day{font-size:11px;font-weight:600;color:#8a8a8a;text-align:center;padding:3px 0;}"
                 + "#__zp_wg .__zp_wg_body{display:grid;gap:2px;align-items:start;}"
                 + "#__zp_wg .__zp_wg_axis{display:flex!important;flex-direction:column;gap:3px;}"
                 + "#__zp_wg .__zp_wg_col{display:flex!important;flex-direction:column;gap:3px;min-width:0;}"
                 // 时间标签两行纵向呈「开始 / 结束」
                 + "#__zp_wg .__zp_wg_time{font-size:9px;line-height:1.35;color:#e8912d;display:flex!important;flex-direction:column;align-items:center;justify-content:center;text-align:center;padding:0 2px;white-space:nowrap;overflow:visible;min-height:38px;box-sizing:border-box;}"
                 + "#__zp_wg .__zp_wg_time b{font-weight:600;display:block;}"
                 + "#__zp_wg .__zp_wg_time i{font-style:normal;display:block;opacity:.75;}"
                 + "#__zp_wg .__zp_wg_cell{min-height:38px;box-sizing:border-box;border-radius:6px;background:#fff4e6;display:flex!important;flex-direction:column;align-items:center;justify-content:center;text-align:center;font-size:10px;line-height:1.25;color:#8a4b10;padding:2px 3px;word-break:break-all;}"
                 + "#__zp_wg .__zp_wg_cell.__zp_wg_now{background:#f97316;color:#fff;font-weight:700;box-shadow:0 0 0 2px rgba(249,115,22,.34),0 3px 12px rgba(249,115,22,.45);}"
                 + "#__zp_wg .__zp_wg_cell.__zp_wg_next{background:#fff3d6;color:#a86b00;}"
                 + "#__zp_wg .__zp_wg_cell.__zp_wg_done{opacity:.55;}"
                 + "#__zp_wg .__zp_wg_itemwrap{display:flex;flex-wrap:wrap;align-items:center;justify-content:center;}"
                 + "#__zp_wg .__zp_wg_cell,#__zp_wg .__zp_wg_out,#__zp_wg .__zp_wg_item,#__zp_wg .__zp_wg_oname{font-family:inherit;font-size:10px;font-weight:inherit;line-height:1.25;letter-spacing:normal;font-style:normal;}"
                 + "#__zp_wg .__zp_wg_item{display:inline-flex;align-items:center;justify-content:center;gap:3px;}"
                 + "#__zp_wg .__zp_wg_dot{width:6px;height:6px;border-radius:50%;display:inline-block;flex:0 0 auto;}"
                 + "#__zp_wg .__zp_wg_out{min-height:34px;box-sizing:border-box;border-radius:6px;background:#fff4e6;display:flex;flex-direction:column;align-items:center;justify-content:center;text-align:center;padding:2px 3px;}"
                 + "#__zp_wg .__zp_wg_oname{color:#8a4b10;display:inline-flex;align-items:center;justify-content:center;gap:3px;max-width:100%;word-break:break-all;}"
                 + "#__zp_wg .__zp_wg_otime{font-style:normal;font-size:9px;line-height:1.15;color:#a89478;margin-top:1px;font-variant-numeric:tabular-nums;word-break:keep-all;overflow-wrap:normal;}"
                 + "#__zp_wg .__zp_wg_out.__zp_wg_done{opacity:.55;}";
        }

        // 周视图重建：解析现有 .week-grid，重建为"行=时间 / 列=周几"；课名/时间走 textContent 或转义，不拼未转义 innerHTML
        public static string WeekGridScript()
        {
            // Rebuilds the page's week cards as a grid whose rows are times and whose columns are
            // days. An existing rebuilt grid is left alone when it was built with meta, or when
            // meta is still not ready. Names and times reach the DOM only through textContent or
            // esc(), which serialises text via a detached div. mins() reads the first H:MM, so
            // '09:05-09:45' gives 545 and text without a time gives -1. Both sorts put -1 entries
            // after all timed ones. Fewer than two day cards returns 'no-days', and no chips at
            // all returns 'no-courses'; in both cases the page grid stays in place. Chips without
            // a name are dropped, while chips without a time are kept with t=''. A build hides the
            // page grid instead of replacing it, so a later build once meta is ready reads it again.
            var css = WeekGridCss();
            // Consecutive chips in a day with the same time string and the same out flag merge
            // into one block, joined by ' / '. The axis holds each distinct non-out time once, so
            // two days sharing '09:05-09:45' give one label. Head and body both use '40px
            // repeat(n,1fr)', with '40px repeat(3,1fr)' for three days. __zp_wg_mark treats the
            // column index as the weekday, with 0 as Monday. For a 09:05-09:45 cell on today,
            // 08:30 gives next (35 minutes before the start), 09:20 gives now and 10:00 gives
            // done. Out blocks only receive done, for earlier days.
            return "(function(){try{"
                 + "var WG='" + WeekGridId + "';"
                 // meta 就绪后可用一次重排刷新色点（仅 data-zp-meta 非 1 时重排）
                 + "window.__zp_buildWeek=function(){try{"
                 + "var m=window.__zp_meta;var metaOk=!!(m&&m.ready);"
                 + "var old=document.getElementById(WG);"
                 + "var grid=document.querySelector('.week-grid:not(.__zp_parked)');"
                 + "if(!grid){return 'no-grid';}"
                 + "if(old){"
                 + "  if(old.getAttribute('data-zp-meta')==='1'||!metaOk){return 'already';}"
                 + "  old.parentNode.removeChild(old);}"
                 + "function esc(s){var d=document.createElement('div');d.textContent=(s==null?'':s);return d.innerHTML;}"
                 + "function txt(e){return e?(e.textContent||'').trim():'';}"
                 + "function mins(t){var x=/(\\d{1,2}):(\\d{2})/.exec(t||'');return x?((+x[1])*60+(+x[2])):-1;}"
                 + "function mkdot(c){if(!c){return null;}"
                 + "  var d=document.createElement('i');d.className='__zp_wg_dot';d.style.background=c;"
                 + "  d.setAttribute('data-c',c);return d;}"
                 + "var cards=grid.querySelectorAll('.day-card');"
                 + "if(cards.length<2){return 'no-days';}"
                 + "var days=[];"
                 + "for(var i=0;i<cards.length;i++){"
                 + "  var c=cards[i];var dn=c.querySelector('.day-name');"
                 + "  var lst=[],cs=c.querySelectorAll('.chip');"
                 + "  for(var j=0;j<cs.length;j++){"
                 + "    var ch=cs[j];"
                 + "    var t=txt(ch.querySelector('.chip-time')),n=txt(ch.querySelector('.chip-name'));"
                 + "    if(!n){continue;}"
                 + "    var rv=metaOk?window.__zp_resolve(n,t):null;"
                 + "    lst.push({t:t,n:n,out:rv?!!rv.out:false,color:(rv&&rv.color)?rv.color:''});}"
                 + "  lst.sort(function(a,b){var x=mins(a.t),y=mins(b.t);"
                 + "    if(x<0&&y<0){return 0;}if(x<0){return 1;}if(y<0){return -1;}return x-y;});"
                 + "  days.push({name:txt(dn),chips:lst});}"
                 // 行=时间轴：该周全部出现过的非校外时间段去重并排序
                 + "var axis=[],seen={};"
                 + "for(var d=0;d<days.length;d++){for(var k=0;k<days[d].chips.length;k++){"
                 + "  var cx=days[d].chips[k];"
                 + "  if(cx.out||!cx.t){continue;}"
                 + "  if(seen[cx.t]){continue;}seen[cx.t]=1;axis.push(cx.t);}}"
                 + "axis.sort(function(a,b){var x=mins(a),y=mins(b);"
                 + "  if(x<0&&y<0){return 0;}if(x<0){return 1;}if(y<0){return -1;}return x-y;});"
                 + "var total=0;for(var d2=0;d2<days.length;d2++){total+=days[d2].chips.length;}"
                 + "if(!total){return 'no-courses';}"
                 + "var cols=days.length;"
                 + "var wrap=document.createElement('div');wrap.id=WG;"
                 + "var st=document.createElement('style');st.id=WG+'_style';"
                 + "st.textContent='" + css.Replace("'", "\\'") + "';"
                 + "wrap.appendChild(st);"
                 // head: 周几表头
                 + "function gridTpl(){return '40px repeat('+cols+',1fr)';}"
                 + "var head=document.createElement('div');head.className='__zp_wg_row';"
                 + "head.style.gridTemplateColumns=gridTpl();"
                 + "head.appendChild(document.createElement('div'));"
                 + "for(var d3=0;d3<days.length;d3++){var el=document.createElement('div');"
                 + "  el.className='__zp_wg_day';el.innerHTML=esc(days[d3].name);head.appendChild(el);}"
                 + "wrap.appendChild(head);"
                 // body: 左侧时间轴 + 右侧周几列（每列自上而下按课程时间排序）
                 + "var bd=document.createElement('div');bd.className='__zp_wg_body';"
                 + "bd.style.gridTemplateColumns=gridTpl();"
                 + "var ax=document.createElement('div');ax.className='__zp_wg_axis';"
                 + "for(var s=0;s<axis.length;s++){"
                 + "  var tc=document.createElement('div');tc.className='__zp_wg_time';"
                 + "  var mmp=/(\\d{1,2}:\\d{2})\\s*[-~—]\\s*(\\d{1,2}:\\d{2})/.exec(axis[s]||'');"
                 + "  if(mmp){tc.innerHTML='<b>'+esc(mmp[1])+'</b><i>'+esc(mmp[2])+'</i>';}"
                 + "  else{tc.innerHTML=esc(axis[s]);}"
                 + "  ax.appendChild(tc);}"
                 + "bd.appendChild(ax);"
                 + "for(var d4=0;d4<days.length;d4++){"
                 + "  var col=document.createElement('div');col.className='__zp_wg_col';"
                 + "  col.setAttribute('data-day',d4);"
                 + "  var cl=days[d4].chips;var q=0;"
                 + "  while(q<cl.length){"
                 // 同一时段/同一状态(是否校外)的课程合并为一个方块
                 + "    var grp=[cl[q]];var r=q+1;"
                 + "    while(r<cl.length&&cl[r].t===cl[q].t&&cl[r].out===cl[q].out){grp.push(cl[r]);r++;}"
                 + "    if(grp[0].out){"
                 + "      var oc=document.createElement('div');oc.className='__zp_wg_out';"
                 + "      oc.setAttribute('data-slot',grp[0].t);oc.setAttribute('data-day',d4);"
                 + "      var nm2=document.createElement('span');nm2.className='__zp_wg_oname';"
                 + "      for(var w=0;w<grp.length;w++){"
                 + "        if(w){nm2.appendChild(document.createTextNode(' / '));}"
                 + "        var dt2=mkdot(grp[w].color);if(dt2){nm2.appendChild(dt2);}"
                 + "        nm2.appendChild(document.createTextNode(grp[w].n));}"
                 + "      oc.appendChild(nm2);"
                 + "      if(grp[0].t){var tm2=document.createElement('span');tm2.className='__zp_wg_otime';"
                 + "        tm2.textContent=grp[0].t;oc.appendChild(tm2);}"
                 + "      col.appendChild(oc);"
                 + "    } else {"
                 + "      var cell=document.createElement('div');cell.className='__zp_wg_cell';"
                 + "      cell.setAttribute('data-slot',grp[0].t);cell.setAttribute('data-day',d4);"
                 + "      var iw=document.createElement('span');iw.className='__zp_wg_itemwrap';"
                 + "      for(var w2=0;w2<grp.length;w2++){"
                 + "        if(w2){iw.appendChild(document.createTextNode(' / '));}"
                 + "        var sp=document.createElement('span');sp.className='__zp_wg_item';"
                 + "        var dt3=mkdot(grp[w2].color);if(dt3){sp.appendChild(dt3);}"
                 + "        sp.appendChild(document.createTextNode(grp[w2].n));iw.appendChild(sp);}"
                 + "      cell.appendChild(iw);col.appendChild(cell);"
                 + "    }"
                 + "    q=r;}"
                 + "  bd.appendChild(col);}"
                 + "wrap.appendChild(bd);"
                 + "grid.parentNode.insertBefore(wrap,grid);grid.style.setProperty('display','none','important');"
                 + "wrap.setAttribute('data-zp-meta',metaOk?'1':'0');"
                 // 当前时间高亮 + 下一节提示（按本地当前时刻与今天星期几判定）
                 + "window.__zp_wg_mark=function(){try{"
                 + "  var wg=document.getElementById(WG);if(!wg){return;}"
                 + "  var nd=new Date();var today=(nd.getDay()+6)%7;"  // 0=周一 ... 6=周日（getDay() 周日=0 需映到 6）
                 + "  var nowMin=nd.getHours()*60+nd.getMinutes();"
                 + "  function parseT(str){var m=/(\\d{1,2}):(\\d{2})\\s*[-~—]\\s*(\\d{1,2}):(\\d{2})/.exec(str||'');"
                 + "    if(!m){return null;}return [(+m[1])*60+(+m[2]),(+m[3])*60+(+m[4])];}"
                 + "  var cells=wg.querySelectorAll('.__zp_wg_cell');"
                 + "  for(var i=0;i<cells.length;i++){var c=cells[i];"
                 + "    c.className=c.className.replace(/\\s*__zp_wg_(now|next|done)/g,'');"
                 + "    var slot=c.getAttribute('data-slot')||'';var day=parseInt(c.getAttribute('data-day'),10);"
                 + "    var tt=parseT(slot);if(!tt){continue;}"
                 + "    if(day===today){"
                 + "      if(nowMin>=tt[0]&&nowMin<tt[1]){c.className+=' __zp_wg_now';}"
                 + "      else if(nowMin>=tt[1]){c.className+=' __zp_wg_done';}"
                 + "      else if(tt[0]-nowMin<=45){c.className+=' __zp_wg_next';}"
                 + "    } else if(day<today){c.className+=' __zp_wg_done';}"
                 + "  }"
                 + "  var ocs=wg.querySelectorAll('.__zp_wg_out');"
                 + "  for(var j=0;j<ocs.length;j++){var oc=ocs[j];"
                 + "    oc.className=oc.className.replace(/\\s*__zp_wg_done/g,'');"
                 + "    var d6=parseInt(oc.getAttribute('data-day'),10);"
                 + "    if(d6<today){oc.className+=' __zp_wg_done';}"
                 + "  }"
                 + "}catch(e){}};"
                 + "window.__zp_wg_mark();"
                 + "if(!window.__zp_wg_timer){"
                 + "  window.__zp_wg_timer=setInterval(function(){"
                 + "    try{window.__zp_wg_mark();}catch(e){}},60000);}"
                 + "return 'wg|days='+days.length+'|axis='+axis.length+'|items='+total+'|meta='+(metaOk?1:0)+'|today='+((new Date().getDay()+6)%7);"
                 + "}catch(e){return 'err|'+e.message;}};"
                 // 未注入模块时补默认实现
                 + "if(!window.__zp_weekBuild){window.__zp_weekBuild=function(){return window.__zp_buildWeek();};}"
                 + "if(!window.__zp_metaKick){window.__zp_metaKick=function(){return 'no-module';};}"
                 + "window.__zp_metaKick();"
                 + "return window.__zp_weekBuild();"
                 + "}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Summarises the current view as
        /// 'view|week/today/other/none|dayCards=|lessons=|wg=|rows=|axis=|cols=|items='. The view
        /// name comes from the text of the active segment button.
        /// </summary>
        public static string ViewProbeScript()
        {
            // Only the header row has the __zp_wg_row class, so rows equals axis plus one for a
            // rebuilt grid. items counts school cells and out blocks together.
            return "(function(){try{var act=document.querySelector('.seg-item.active');"
                 + "var name=act?((act.textContent||'').indexOf('周')>=0?'week':(act.textContent||'').indexOf('今')>=0?'today':'other'):'none';"
                 + "var dc=document.querySelectorAll('.day-card').length;"
                 + "var ls=document.querySelectorAll('.lesson-row').length;"
                 + "var wg=document.getElementById('" + WeekGridId + "');"
                 + "var rows=wg?wg.querySelectorAll('.__zp_wg_row,.__zp_wg_time').length:0;"
                 + "var axis=wg?wg.querySelectorAll('.__zp_wg_time').length:0;"
                 + "var colsx=wg?wg.querySelectorAll('.__zp_wg_col').length:0;"
                 + "var items=wg?wg.querySelectorAll('.__zp_wg_cell,.__zp_wg_out').length:0;"
                 + "return 'view|'+name+'|dayCards='+dc+'|lessons='+ls+'|wg='+(wg?1:0)+'|rows='+rows+'|axis='+axis+'|cols='+colsx+'|items='+items;"
                 + "}catch(e){return 'err|'+e.message;}})()";
        }

        // 从注入文档发起课表/学员的 fetch（带既有 token）并缓存
        public static string DataFetchScript()
        {
            // Returns 'waiting' while the previous request pair is pending and at least one body
            // is missing. Once both bodies arrive, the next call resets __zp_api and fetches
            // again. Bodies are kept as raw response text, and a failed request stores
            // 'ERR:message' in its slot. The token is taken from sessionStorage first, then
            // localStorage.
            return "(function(){try{"
                 + "if(window.__zp_api&&window.__zp_api.t==='pending'&&(!window.__zp_api.courses||!window.__zp_api.attendees)){return 'waiting';}"
                 + "var tk=sessionStorage.getItem('lp_token')||localStorage.getItem('lp_widget_token')||'';"
                 + "if(!tk){return 'no-token';}"
                 + "var api='https://api.widget.example/api';"
                 + "window.__zp_api={t:'pending',courses:null,attendees:null};"
                 + "function grab(key,url){"
                 + "  fetch(url,{headers:{Authorization:'Bearer '+tk}})"
                 + "   .then(function(r){return r.text();})"
                 + "   .then(function(x){window.__zp_api[key]=x;})"
                 + "   .catch(function(e){window.__zp_api[key]='ERR:'+e.message;});}"
                 + "grab('courses',api+'/courses');"
                 + "grab('attendees',api+'/attendees');"
                 + "return 'asked|tkl='+tk.length;"
                 + "}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Reports 'st=pending' with -1 for any body not yet arrived, or 'st=ok' with both text
        /// lengths. 'no-obj' means DataFetchScript never ran.
        /// </summary>
        public static string DataReadScript()
        {
            // A body stored as 'ERR:..' counts as arrived, so 'st=ok' alone does not mean the
            // request succeeded.
            return "(function(){try{var a=window.__zp_api;"
                 + "if(!a){return 'no-obj';}"
                 + "if(!a.courses||!a.attendees){"
                 + "return 'st=pending|courses='+(a.courses?a.courses.length:-1)+'|attendees='+(a.attendees?a.attendees.length:-1);}"
                 + "return 'st=ok|courses='+a.courses.length+'|attendees='+a.attendees.length;"
                 + "}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Returns the stored response text for a key such as 'courses' or 'attendees', or '' when
        /// it is absent.
        /// </summary>
        public static string DataBodyScript(string key)
        {
            // The key is spliced into a single-quoted JS property access, so it is escaped like
            // any other literal.
            var k = EscapeForJsSingleQuoted(key);
            // The body returns as one JSON string, which UnwrapJson decodes back to the raw text.
            return "(function(){try{var a=window.__zp_api;return (a&&a['" + k + "'])?a['" + k + "']:'';}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// With a rebuilt grid present, it reports only its item count and the first 500 characters
        /// of body text. Otherwise it lists each day card and each chip with its classes, icon,
        /// name, time, inline style and computed colours.
        /// </summary>
        public static string WeekChipDumpScript()
        {
            // The fallback selector '.week-grid' has no parked filter, so it dumps the first grid
            // in the document even when that grid is hidden or parked.
            return "(function(){try{"
                 + "function txt(e){return e?(e.textContent||'').replace(/\\s+/g,' ').trim():'';}"
                 + "var g=document.getElementById('" + WeekGridId + "');"
                 + "if(g){return 'already-grid|items='+g.querySelectorAll('.__zp_wg_cell,.__zp_wg_out').length+'|body='+((document.body.innerText||'').replace(/\\s+/g,' ').slice(0,500));}"
                 + "var grid=document.querySelector('.week-grid');"
                 + "if(!grid){return 'no-grid|body='+((document.body.innerText||'').replace(/\\s+/g,' ').slice(0,500));}"
                 + "var out=[],cards=grid.querySelectorAll('.day-card');"
                 + "for(var i=0;i<cards.length;i++){var c=cards[i];"
                 + "  out.push('DAY'+(i+1)+' '+txt(c.querySelector('.day-name'))+' '+txt(c.querySelector('.day-date')));"
                 + "  var ch=c.querySelectorAll('.chip');"
                 + "  for(var j=0;j<ch.length;j++){var e=ch[j];var cs=getComputedStyle(e);"
                 + "    var ic=e.querySelector('.chip-icon');var nm=e.querySelector('.chip-name');"
                 + "    var nc=nm?getComputedStyle(nm):null;"
                 + "    out.push('  chip#'+j+' cls=['+(e.className||'')+']'"
                 + "      +' icon='+(ic?txt(ic):'-')"
                 + "      +' name='+txt(nm)"
                 + "      +' time='+txt(e.querySelector('.chip-time'))"
                 + "      +' inline='+(e.getAttribute('style')||'-')"
                 + "      +' blc='+(cs.borderLeftColor||'-')+' bg='+(cs.backgroundColor||'-')"
                 + "      +' nmColor='+(nc?nc.color:'-'));}}"
                 + "return out.join('\\n');}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Adds a two-day, two-chip week grid in an off-screen host 9999px to the left. A repeat
        /// call returns 'exists'.
        /// </summary>
        public static string WeekGridFixtureScript()
        {
            // The host is appended at the end of body, and buildWeek picks the first non-parked
            // '.week-grid' in document order. A page grid earlier in the document is therefore
            // used instead of the fixture unless it has been parked.
            return "(function(){try{"
                 + "if(document.getElementById('" + WeekFixtureId + "')){return 'exists';}"
                 + "var host=document.createElement('div');host.id='" + WeekFixtureId + "';"
                 + "host.style.cssText='position:fixed;left:-9999px;top:0;width:400px;';"
                 + "var grid=document.createElement('div');grid.className='week-grid';"
                 + "function day(name,chips){"
                 + "  var c=document.createElement('div');c.className='day-card';"
                 + "  var h=document.createElement('div');h.className='day-head';"
                 + "  var n=document.createElement('span');n.className='day-name';n.textContent=name;"
                 + "  h.appendChild(n);c.appendChild(h);"
                 + "  var list=document.createElement('div');list.className='chip-list';"
                 + "  for(var i=0;i<chips.length;i++){"
                 + "    var ch=document.createElement('div');ch.className='chip';"
                 + "    var nm=document.createElement('span');nm.className='chip-name';nm.textContent=chips[i][0];"
                 + "    var tm=document.createElement('span');tm.className='chip-time';tm.textContent=chips[i][1];"
                 + "    ch.appendChild(nm);ch.appendChild(tm);list.appendChild(ch);}"
                 + "  c.appendChild(list);return c;}"
                 + "grid.appendChild(day('周一',[['语文','09:05-09:45'],['体育','10:00-10:40']]));"
                 + "grid.appendChild(day('周二',[['数学','09:05-09:45'],['科学','10:00-10:40']]));"
                 + "host.appendChild(grid);document.body.appendChild(host);"
                 + "return 'fixture-ok';}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Returns 'wg=1|rows=|cells=|days=|first=' for the rebuilt grid, or 'wg=0'. When the build
        /// used this fixture without meta, it gives rows=3 (head plus two times), cells=4, days=2,
        /// and first is the name of the first Monday chip.
        /// </summary>
        public static string WeekGridFixtureProbeScript()
        {
            // first is the trimmed text of the first school cell, including any ' / ' joins when
            // chips merged.
            return "(function(){try{var wg=document.getElementById('" + WeekGridId + "');"
                 + "if(!wg){return 'wg=0';}"
                 + "var rows=wg.querySelectorAll('.__zp_wg_row,.__zp_wg_time').length;"
                 + "var cells=wg.querySelectorAll('.__zp_wg_cell').length;"
                 + "var c0=wg.querySelector('.__zp_wg_cell');"
                 + "var first=c0?(c0.textContent||'').trim():'';"
                 + "var headDays=wg.querySelectorAll('.__zp_wg_day').length;"
                 + "return 'wg=1|rows='+rows+'|cells='+cells+'|days='+headDays+'|first='+first;}"
                 + "catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Returns 'cleaned' whether or not either element existed.
        /// </summary>
        public static string WeekGridFixtureCleanupScript()
        {
            // Removes the fixture and any rebuilt grid. A page grid hidden by a build stays hidden
            // until the next build.
            return "(function(){try{var f=document.getElementById('" + WeekFixtureId + "');"
                 + "if(f)f.parentNode.removeChild(f);"
                 + "var w=document.getElementById('" + WeekGridId + "');"
                 + "if(w)w.parentNode.removeChild(w);"
                 + "return 'cleaned';}catch(e){return 'err|'+e.message;}})()";
        }

        // 确定性夹具2：把原周视图 grid 标记为 parked，并在屏外构建三天的测试周视图
        public static string WeekFixture2Script()
        {
            // Page grids are saved and marked only on the first call since the last cleanup, so
            // repeats do not append the class twice. 'fixture2-rebuilt' means the host survived but
            // its grid was removed; a build only hides it.
            return "(function(){try{"
                 + "if(!window.__zp_savedGrids){"
                 + "  window.__zp_savedGrids=[];"
                 + "  var gs=document.querySelectorAll('.week-grid');"
                 + "  for(var i=0;i<gs.length;i++){window.__zp_savedGrids.push(gs[i]);"
                 + "    gs[i].className=gs[i].className+' __zp_parked';}}"
                 + "var host=document.getElementById('" + WeekFixture2Id + "');"
                 + "var first=!host;"
                 + "if(!host){host=document.createElement('div');host.id='" + WeekFixture2Id + "';"
                 + "  host.style.cssText='position:fixed;left:-9999px;top:0;width:420px;';"
                 + "  document.body.appendChild(host);}"
                 + "if(host.querySelector('.week-grid')){window.__zp_savedHostBuilt=1;return 'fixture2-exists';}"
                 + "var grid=document.createElement('div');grid.className='week-grid';"
                 + "function chip(nm,tm){var ch=document.createElement('div');ch.className='chip';"
                 + "  var ic=document.createElement('span');ic.className='chip-icon';ic.textContent='#';"
                 + "  var n=document.createElement('span');n.className='chip-name';n.textContent=nm;"
                 + "  var t=document.createElement('span');t.className='chip-time';t.textContent=tm;"
                 + "  ch.appendChild(ic);ch.appendChild(n);ch.appendChild(t);return ch;}"
                 + "function day(name,chips){var c=document.createElement('div');c.className='day-card';"
                 + "  var h=document.createElement('div');h.className='day-head';"
                 + "  var n=document.createElement('span');n.className='day-name';n.textContent=name;"
                 + "  var d=document.createElement('span');d.className='day-date';d.textContent='1/1';"
                 + "  h.appendChild(n);h.appendChild(d);c.appendChild(h);"
                 + "  var list=document.createElement('div');list.className='chip-list';"
                 + "  for(var i2=0;i2<chips.length;i2++){list.appendChild(chip(chips[i2][0],chips[i2][1]));}"
                 + "  c.appendChild(list);return c;}"
                 + "grid.appendChild(day('周一',[['语文','09:05-09:45'],['体育','10:00-10:40'],['街舞','18:10-19:40']]));"
                 + "grid.appendChild(day('周二',[['数学','09:05-09:45'],['硬笔','18:30-20:00'],['篮球','20:00-21:00']]));"
                 + "grid.appendChild(day('周三',[['语文','09:05-09:45']]));"
                 + "host.appendChild(grid);"
                 + "return first?'fixture2-ok':'fixture2-rebuilt';"
                 + "}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Saves the current meta in __zp_metaSaved and installs a ready meta whose byKey covers
        /// every chip of WeekFixture2Script. With fixture 2, a build gives days=3, axis=2 and
        /// items=7 chips. The evening chips form three out blocks, because the two Tuesday evening
        /// chips have different time strings.
        /// </summary>
        public static string WeekMetaMockScript()
        {
            // byName is empty, so any pair not in byKey falls through to the schoolTimes check.
            // WeekFixture2CleanupScript restores the saved meta.
            return "(function(){try{"
                 + "window.__zp_metaSaved=window.__zp_meta||null;"
                 + "window.__zp_meta={ready:true,"
                 + "byKey:{'语文|09:05-09:45':{out:false,color:'#6BCB77'},"
                 + "'体育|10:00-10:40':{out:false,color:'#6BCB77'},"
                 + "'数学|09:05-09:45':{out:false,color:'#6BCB77'},"
                 + "'街舞|18:10-19:40':{out:true,color:'#9B59B6'},"
                 + "'硬笔|18:30-20:00':{out:true,color:'#6BCB77'},"
                 + "'篮球|20:00-21:00':{out:true,color:'#9B59B6'}},byName:{},"
                 + "schoolTimes:{'09:05-09:45':1,'10:00-10:40':1}};"
                 + "return 'mock-meta';}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Leaves a meta that is not ready. buildWeek then builds without colours but keeps any
        /// existing rebuilt grid, and metaKick returns 'pending' without fetching.
        /// </summary>
        public static string WeekMetaClearScript()
        {
            // Assigns a fresh object instead of deleting the global, so status reports 'pending'
            // rather than 'none'.
            return "(function(){try{window.__zp_meta={ready:false};"
                 + "return 'meta-cleared';}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Moves the current meta aside and leaves ready:false in its place, so a build made now
        /// has no colours or out flags.
        /// </summary>
        public static string WeekMetaStashScript()
        {
            // had=1 when a meta object existed before stashing.
            return "(function(){try{window.__zp_metaStash=window.__zp_meta||null;"
                 + "window.__zp_meta={ready:false};"
                 + "return 'stashed|had='+(window.__zp_metaStash?1:0);}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Restores the stashed meta and triggers a build straight away. A grid built while stashed
        /// has data-zp-meta 0, so a ready restored meta replaces it.
        /// </summary>
        public static string WeekMetaUnstashScript()
        {
            // Returns 'unstashed|' plus the build result, or 'no-core' when no module is loaded.
            return "(function(){try{window.__zp_meta=window.__zp_metaStash||null;"
                 + "window.__zp_metaStash=null;"
                 + "var r=window.__zp_weekBuild?window.__zp_weekBuild():'no-core';"
                 + "return 'unstashed|'+r;}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Returns counts first, then HEAD, AXIS and one COL line per day. Each block appears as
        /// 'name@startMinutes~dot=colour', with minutes -1 when the slot has no time.
        /// </summary>
        public static string WeekGridStructProbeScript()
        {
            // 结构探针：表头、时间轴、每列方块（名称/时段/色点，校外块附名称与时间的纵向位置）
            return "(function(){try{var wg=document.getElementById('" + WeekGridId + "');"
                 + "if(!wg){return 'wg=0';}"
                 + "function mins(t){var x=/(\\d{1,2}):(\\d{2})/.exec(t||'');return x?((+x[1])*60+(+x[2])):-1;}"
                 + "var out=[];"
                 + "var cols=wg.querySelectorAll('.__zp_wg_col');"
                 + "var axes=wg.querySelectorAll('.__zp_wg_time');"
                 + "var heads=wg.querySelectorAll('.__zp_wg_day');"
                 + "var ha=[];for(var h=0;h<heads.length;h++){ha.push((heads[h].textContent||'').trim());}"
                 + "out.push('HEAD '+ha.join(','));"
                 + "var aa=[];for(var a=0;a<axes.length;a++){aa.push((axes[a].textContent||'').replace(/\\s+/g,''));}"
                 + "out.push('AXIS '+aa.join(','));"
                 + "var items=0,outs=0;"
                 + "for(var i=0;i<cols.length;i++){var col=cols[i];"
                 + "  var parts=[];var kids=col.children;"
                 + "  for(var k=0;k<kids.length;k++){var e=kids[k];"
                 + "    var cls=e.className||'';var isOut=cls.indexOf('__zp_wg_out')>=0;"
                 + "    var nm=isOut?e.querySelector('.__zp_wg_oname'):e.querySelector('.__zp_wg_item');"
                 + "    var tm=isOut?e.querySelector('.__zp_wg_otime'):null;"
                 + "    var dot=e.querySelector('.__zp_wg_dot');"
                 + "    var s=mins(e.getAttribute('data-slot')||'');"
                 + "    var seg=(nm?nm.textContent:'').trim()+'@'+s"
                 + "      +'~dot='+(dot?(dot.getAttribute('data-c')||'-'):'none');"
                 + "    if(isOut){outs++;"
                 + "      var ny=nm?Math.round(nm.getBoundingClientRect().top):-1;"
                 + "      var ty=tm?Math.round(tm.getBoundingClientRect().top):-1;"
                 + "      seg+='~t='+(tm?tm.textContent:'')+'~nameY='+ny+'~timeY='+ty;}"
                 + "    items++;parts.push(seg);}"
                 + "  out.push('COL d'+i+' n='+kids.length+' ['+parts.join(' | ')+']');}"
                 + "return 'cols='+cols.length+'|axes='+axes.length+'|items='+items+'|outs='+outs"
                 + "+'|meta='+(wg.getAttribute('data-zp-meta')||'0')+'\\n'+out.join('\\n');"
                 + "}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Returns 'font|itemN=|outN=|item=|out=|same=|itemUniq=|outUniq=|itemWh=|outWh=|hotN='.
        /// Signatures join family, size, weight, line height and letter spacing. Elements inside a
        /// now-highlighted cell are skipped, because that highlight sets a bold weight. same=1
        /// needs both kinds present with equal signatures. Weight lists read like '400x5,700x1'.
        /// </summary>
        public static string WeekFontProbeScript()
        {
            // 字号/字体探针：比较 .__zp_wg_item 与 .__zp_wg_oname 的计算字体，跳过 .__zp_wg_now 高亮格
            return "(function(){try{var wg=document.getElementById('" + WeekGridId + "');"
                 + "if(!wg){return 'wg=0';}"
                 + "function sig(el){if(!el){return '-';}"
                 + "  var c=window.getComputedStyle(el);"
                 + "  return (c.fontFamily||'-')+';'+c.fontSize+';'+c.fontWeight+';'+c.lineHeight+';'+c.letterSpacing;}"
                 + "function hot(el){var p=el;while(p&&p!==wg){"
                 + "  if((p.className||'').indexOf('__zp_wg_now')>=0){return true;}p=p.parentNode;}return false;}"
                 + "function firstCool(list){for(var i=0;i<list.length;i++){if(!hot(list[i])){return list[i];}}"
                 + "  return list.length?list[0]:null;}"
                 + "function uniq(list){var m={},n=0;"
                 + "  for(var i=0;i<list.length;i++){if(hot(list[i])){continue;}"
                 + "    var s=sig(list[i]);if(!m[s]){m[s]=1;n++;}}return n;}"
                 + "function weights(list){var m={},o=[];"
                 + "  for(var i=0;i<list.length;i++){if(hot(list[i])){continue;}"
                 + "    var c=window.getComputedStyle(list[i]);var k=c.fontWeight;"
                 + "    if(!m[k]){m[k]=0;o.push(k);}m[k]++;}"
                 + "  var a=[];for(var j=0;j<o.length;j++){a.push(o[j]+'x'+m[o[j]]);}return a.join(',');}"
                 + "var its=wg.querySelectorAll('.__zp_wg_item');"
                 + "var ons=wg.querySelectorAll('.__zp_wg_oname');"
                 + "var els=wg.querySelectorAll('.__zp_wg_item,.__zp_wg_oname');"
                 + "var nowN=0;for(var q=0;q<els.length;q++){if(hot(els[q])){nowN++;}}"
                 + "var a=sig(firstCool(its)),b=sig(firstCool(ons));"
                 + "var same=(its.length>0&&ons.length>0&&a===b)?1:0;"
                 + "return 'font|itemN='+its.length+'|outN='+ons.length+'|item='+a+'|out='+b"
                 + "  +'|same='+same+'|itemUniq='+uniq(its)+'|outUniq='+uniq(ons)"
                 + "  +'|itemWh='+weights(its)+'|outWh='+weights(ons)+'|hotN='+nowN;"
                 + "}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Compares the first ongoing lesson row with the first row that is not ongoing, and the
        /// highlighted week cell with a plain one. bg() reports a background image such as a
        /// gradient, with whitespace removed, before falling back to the colour, and '-' marks
        /// anything missing.
        /// </summary>
        public static string NowHighlightProbeScript()
        {
            // 量「上课中」课表行与周视图当前格子的背景/阴影/名称样式，再与普通行/格子对比
            return "(function(){try{function cs(el){try{return window.getComputedStyle(el);}catch(e){return null;}}"
                 + "function pick(el,p){var c=cs(el);return c?(c[p]||'-'):'-';}"
                 + "function bg(el){if(!el){return '-';}var c=cs(el);if(!c){return '-';}"
                 + "  var g=c.backgroundImage;if(g&&g!=='none'){return g.replace(/\\s+/g,'');}"
                 + "  return c.backgroundColor;}"
                 + "var rows=document.querySelectorAll('.lesson-row');var og=document.querySelectorAll('.lesson-row.ongoing');"
                 + "var plain=null;for(var i=0;i<rows.length;i++){if((rows[i].className||'').indexOf('ongoing')<0){plain=rows[i];break;}}"
                 + "var wg=document.getElementById('" + WeekGridId + "');"
                 + "var wn=wg?wg.querySelector('.__zp_wg_cell.__zp_wg_now'):null;"
                 + "var wc=wg?wg.querySelector('.__zp_wg_cell:not(.__zp_wg_now):not(.__zp_wg_empty)'):null;"
                 + "var og0=og.length?og[0]:null;"
                 + "var nm=og0?og0.querySelector('.lesson-name'):null;"
                 + "var pnm=plain?plain.querySelector('.lesson-name'):null;"
                 + "return 'now|rows='+rows.length+'|ongoing='+og.length+'|wgNow='+(wn?1:0)"
                 + "+'|ogBg='+bg(og0)+'|ogSh='+pick(og0,'boxShadow')+'|ogName='+(nm?pick(nm,'color')+'/'+pick(nm,'fontWeight'):'-')"
                 + "+'|plainBg='+bg(plain)+'|plainName='+(pnm?pick(pnm,'color')+'/'+pick(pnm,'fontWeight'):'-')"
                 + "+'|wgNowBg='+bg(wn)+'|wgNowSh='+pick(wn,'boxShadow')+'|wgNowMeta='+(wn?pick(wn,'color')+'/'+pick(wn,'fontWeight'):'-')"
                 + "+'|wgPlainBg='+bg(wc);"
                 + "}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Undoes WeekFixture2Script and WeekMetaMockScript. It removes the host and the rebuilt
        /// grid, strips the parked class from saved grids, and restores the saved meta, or null
        /// when none was saved.
        /// </summary>
        public static string WeekFixture2CleanupScript()
        {
            // Clearing __zp_savedGrids lets the next WeekFixture2Script call park grids again.
            return "(function(){try{"
                 + "var f=document.getElementById('" + WeekFixture2Id + "');"
                 + "if(f&&f.parentNode){f.parentNode.removeChild(f);}"
                 + "var w=document.getElementById('" + WeekGridId + "');"
                 + "if(w&&w.parentNode){w.parentNode.removeChild(w);}"
                 + "var gs=window.__zp_savedGrids||[];"
                 + "for(var i=0;i<gs.length;i++){try{"
                 + "  gs[i].className=gs[i].className.replace(/\\s*__zp_parked/g,'');"
                 + "}catch(e){}}"
                 + "window.__zp_savedGrids=null;"
                 + "window.__zp_meta=window.__zp_metaSaved||null;"
                 + "window.__zp_metaSaved=null;"
                 + "return 'cleaned';}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Sets opacity on the root element; values of 0.999 and above clear it instead.
        /// </summary>
        public static string PageOpacityScript(double opacity)
        {
            // The threshold test runs in JS on the formatted number. 0.9994 formats to '0.999' and
            // resets opacity, while 0.85 is applied as '0.85'.
            return "(function(){try{var r=document.documentElement;"
                 + "if(" + Fmt(opacity) + ">=0.999){r.style.opacity='';return 'opacity-reset';}"
                 + "r.style.opacity='" + Fmt(opacity) + "';"
                 + "return 'opacity-page';}"
                 + "catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Light skin without a pre-blurred wallpaper.
        /// </summary>
        public static string CardSkinScript(string wallpaperDataUrl, double bgAlpha, bool glass, double blurPx)
        {
            // Passes dark=false and blurWallDataUrl=null to the full overload.
            return CardSkinScript(wallpaperDataUrl, bgAlpha, glass, blurPx, false, null);
        }

        /// <summary>
        /// Skin with a dark palette option but no pre-blurred wallpaper.
        /// </summary>
        public static string CardSkinScript(string wallpaperDataUrl, double bgAlpha, bool glass, double blurPx, bool dark)
        {
            // Forwards to the full overload with blurWallDataUrl=null.
            return CardSkinScript(wallpaperDataUrl, bgAlpha, glass, blurPx, dark, null);
        }

        /// <summary>
        /// Builds one stylesheet from the settings and returns a script that installs it and keeps
        /// it installed. The script also manages the wallpaper div, records the settings in
        /// window.__zp_skin and defines __zp_applyBarGlass.
        /// </summary>
        public static string CardSkinScript(string wallpaperDataUrl, double bgAlpha, bool glass, double blurPx, bool dark, string blurWallDataUrl)
        {
            // Glass mode caps the white tint at min(0.10, bgAlpha times 0.12), so bgAlpha 0.6
            // gives 0.072 and 1.0 gives 0.10. IsDarkCard uses the same formula, so both must
            // change together.
            var a = Fmt(glass ? Math.Min(0.10, bgAlpha * 0.12) : bgAlpha);
            // A negative blur radius is clamped to 0.
            var b = Fmt(Math.Max(0d, blurPx));
            // has drives the wallpaper div, the wall rule and the wall flags in the returned
            // status.
            var has = !string.IsNullOrEmpty(wallpaperDataUrl);
            // 固定全屏背景层（id = __zp_wg_wall）：图片始终铺满 100vw×100vh，不参与卡片布局
            var bgCss = "html,body,#app{background:transparent!important;}.widget-page{background:transparent!important;}" +
                        // 禁用主体区域的滚动条
                        "html,body,#app,.widget-page{overflow:hidden!important;scrollbar-width:none!important;-ms-overflow-style:none!important;}" +
                        "html::-webkit-scrollbar,body::-webkit-scrollbar,::-webkit-scrollbar{width:0!important;height:0!important;display:none!important}";
            // The wallpaper URL goes into url('...') unchanged. The whole stylesheet is escaped
            // only later, when it is spliced into the script.
            var wallCss = has
                ? "position:fixed!important;left:0!important;top:0!important;width:100vw!important;height:100vh!important;z-index:-1!important;pointer-events:none!important;background-image:url('" + wallpaperDataUrl + "')!important;background-size:cover!important;background-position:center!important;background-repeat:no-repeat!important;margin:0!important;padding:0!important;border:0!important;display:block!important;"
                : "display:none!important;";
            // Without a wallpaper, the wall rule hides the div; the script also removes it.
            bgCss += "#__zp_wg_wall{" + wallCss + "}";
            // Blur 预渲染壁纸（若有则作为卡片底图）
            var hasBlur = !string.IsNullOrEmpty(blurWallDataUrl);
            // The card tint is white at alpha a, and the same declaration block continues below
            // with the glass or plain variant.
            bgCss += ".widget-card{background-color:rgba(255,255,255," + a + ")!important;";
            // Glass layers a sheen gradient, and optionally the blurred wallpaper, over the tint.
            if (glass)
            {
                // CSS paints the first background layer on top, so the blurred wallpaper covers
                // the gradient wherever the image is opaque.
                if (hasBlur)
                {
                    bgCss += "background-image:url('" + blurWallDataUrl + "'),linear-gradient(135deg,rgba(255,255,255,.34) 0%,rgba(255,255,255,.05) 36%,rgba(255,255,255,0) 60%,rgba(255,255,255,.16) 100%)!important;background-size:cover,100% 100%!important;background-position:center,center!important;background-repeat:no-repeat,no-repeat!important;";
                }
                else
                {
                    // 无 blur 壁纸时降级为纯渐变
                    bgCss += "background-image:linear-gradient(135deg,rgba(255,255,255,.34) 0%,rgba(255,255,255,.05) 36%,rgba(255,255,255,0) 60%,rgba(255,255,255,.16) 100%)!important;";
                }
                // The same blur radius goes into the standard and prefixed backdrop-filter
                // properties.
                bgCss += "backdrop-filter:blur(" + b + "px) saturate(170%) brightness(1.04)!important;-webkit-backdrop-filter:blur(" + b + "px) saturate(170%) brightness(1.04)!important;border:1px solid rgba(255,255,255,.66)!important;box-shadow:0 12px 36px rgba(24,32,64,.22), inset 0 1px 0 rgba(255,255,255,.85)!important;";
            }
            else
            {
                // Plain mode clears image, border, shadow and backdrop filter, so switching back
                // from glass leaves nothing behind.
                bgCss += "background-image:none!important;border:none!important;box-shadow:none!important;backdrop-filter:none!important;-webkit-backdrop-filter:none!important;";
            }
            // Closes the .widget-card rule opened above.
            bgCss += "}";
            // 隐藏课程/日期图标
            bgCss += ".lesson-icon,.chip-icon,.day-icon{display:none!important}" + ".chip svg,.chip img,.chip canvas,.chip i,.chip em,.lesson-row svg,.lesson-row img,.lesson-row canvas,.lesson-row i,.lesson-row em,.day-card>svg,.day-card>img{display:none!important}";
            // 原图标位置改用纯色小圆点
            bgCss += ".__zp_who{width:7px;height:7px;border-radius:50%;display:inline-block!important;flex:0 0 auto;margin-right:-4px;vertical-align:middle;box-shadow:0 0 0 1px rgba(255,255,255,.55);}";
            // 隐藏分段器（由视图切换按钮栏承接）+ 刷新按钮
            bgCss += ".seg-item{display:none!important}.refresh-btn{display:none!important}";
            // 视图切换小按钮栏 #__zp_viewbar 视觉（玻璃态 / 白底两套）
            if (glass)
            {
                // Glass bar styles carry !important, so they override the base bar style that
                // ViewSwitchBarScript adds without it.
                bgCss += "#__zp_viewbar{background-color:rgba(255,255,255,.30)!important;backdrop-filter:blur(14px) saturate(170%) brightness(1.08)!important;-webkit-backdrop-filter:blur(14px) saturate(170%) brightness(1.08)!important;border:1px solid rgba(255,255,255,.62)!important;box-shadow:0 6px 22px rgba(24,32,64,.24), inset 0 1px 0 rgba(255,255,255,.72)!important;}" + "#__zp_viewbar button{color:#2b3648!important;}" + "#__zp_viewbar button.__zp_vb_on{background:rgba(249,115,22,.90)!important;color:#fff!important;box-shadow:inset 0 1px 0 rgba(255,255,255,.45)!important;}";
            }
            else
            {
                // Solid bar variant for non-glass skins. It switches the backdrop filter off
                // explicitly, because the base bar style sets one.
                bgCss += "#__zp_viewbar{background-color:rgba(255,255,255,.94)!important;backdrop-filter:none!important;-webkit-backdrop-filter:none!important;border:1px solid rgba(20,30,60,.06)!important;box-shadow:0 2px 10px rgba(20,30,60,.14)!important;}" + "#__zp_viewbar button{color:#6b7280!important;}" + "#__zp_viewbar button.__zp_vb_on{background:#f97316!important;color:#fff!important;box-shadow:none!important;}";
            }
            // 周视图格子与 chip 随透明度 α 变化
            var alphaCell = Fmt(glass ? 0.42 : bgAlpha * 0.9);
            // Cells, out blocks and chips use alpha 0.42 in glass mode, otherwise bgAlpha times
            // 0.9, so 0.6 gives 0.54. Time labels get opacity 0.55 plus 0.45 times bgAlpha (0.82
            // for 0.6), or 1 in glass mode.
            bgCss += ".__zp_wg_cell{background:rgba(255,244,230," + alphaCell + ")!important}" + ".__zp_wg_out{background:rgba(255,244,230," + alphaCell + ")!important}" + ".__zp_wg_cell.__zp_wg_now{background:linear-gradient(135deg,#f97316,#ea580c)!important;color:#fff!important;font-weight:700!important;box-shadow:0 0 0 2px rgba(249,115,22,.34),0 3px 12px rgba(249,115,22,.45)!important;text-shadow:0 1px 2px rgba(120,50,0,.42)!important}" + ".__zp_wg_cell.__zp_wg_empty{background:transparent!important}" + ".__zp_wg_time{opacity:" + Fmt(glass ? 1d : (0.55 + 0.45 * bgAlpha)) + "!important}" + ".chip,.chip-list .chip{background:rgba(255,255,255," + alphaCell + ")!important}" + ".day-card,.lesson-row,.lesson-main,.day-head{background:transparent!important}";
            // 已结束课程：课名带删除线
            bgCss += ".lesson-row.ended,.chip.ended{opacity:1!important}" + ".lesson-row.ended .lesson-name{text-decoration:line-through!important;text-decoration-color:#d6336c!important;text-decoration-thickness:1.5px!important;color:#4b5563!important;text-shadow:0 1px 2px rgba(255,255,255,.55)!important;opacity:1!important;}";
            // 上课中（颜色+左条+内框+外阴影组合）
            bgCss += ".lesson-row.ongoing{background:linear-gradient(90deg,rgba(249,115,22,.22),rgba(249,115,22,.07))!important;box-shadow:inset 4px 0 0 0 #f97316,inset 0 0 0 1.5px rgba(249,115,22,.55),0 2px 10px rgba(249,115,22,.22)!important;}" + ".lesson-row.ongoing .lesson-name{color:#c2410c!important;font-weight:700!important;opacity:1!important;}" + ".lesson-row.ongoing .lesson-time,.lesson-row.ongoing .lesson-loc{color:#c2410c!important;}" + ".lesson-row.ongoing .badge-live{background:#f97316!important;color:#fff!important;}";
            // 深色适配：dark=true 时叠加浅色文字 + 深色底
            if (dark)
            {
                // Dark panel alpha is 0.55 in glass mode, otherwise min(0.72, 0.30 + 0.45 times
                // bgAlpha). bgAlpha 0.6 gives 0.57, and 1.0 would give 0.75 but is capped at 0.72.
                var aDark = Fmt(glass ? 0.55 : Math.Min(0.72, 0.30 + 0.45 * bgAlpha));
                // Dark rules are appended after the light ones with the same selectors and
                // !important, so the later rules win.
                bgCss += ".widget-page{color:#e9edf6!important}"
                       + ".widget-card{text-shadow:0 1px 2px rgba(0,0,0,.45)!important}"
                       + ".date-line,.day-name,.lesson-name,.chip-name,.brand-name,.guide-title{color:#eef2fa!important}"
                       + ".lesson-time,.chip-time,.lesson-loc,.day-date,.empty-day,.loading,.load-error,.foot-btn,.remember-row,.brand-sub{color:#b7c1d6!important}"
                       + ".lesson-row,.day-card{background:rgba(17,22,34," + aDark + ")!important;border:1px solid rgba(255,255,255,.16)!important}"
                       + ".lesson-main,.day-head{background:transparent!important}" + ".chip{background:rgba(24,30,46," + aDark + ")!important}"
                       + ".badge-next{color:#ffdcb0!important;background:rgba(249,115,22,.32)!important}" + ".badge-live{color:#ffe6c7!important;background:rgba(249,115,22,.46)!important}"
                       + ".summary-line{color:#eccf9d!important;background:rgba(255,199,120,.12)!important;border-color:rgba(255,199,120,.28)!important}"
                       + ".__zp_wg_time{color:#ffc98a!important}" + ".__zp_wg_day{color:#b9c2d6!important}"
                       + ".__zp_wg_cell{background:rgba(52,45,36," + aDark + ")!important;color:#f2ead9!important}"
                       + ".__zp_wg_cell.__zp_wg_now{background:linear-gradient(135deg,#fb923c,#f97316)!important;color:#2a1503!important;font-weight:700!important;box-shadow:0 0 0 2px rgba(255,199,120,.46),0 3px 12px rgba(0,0,0,.42)!important;text-shadow:none!important}"
                       + ".__zp_wg_cell.__zp_wg_next{background:rgba(255,200,110,.20)!important;color:#ffe2a8!important}"
                       + ".__zp_wg_out{background:rgba(52,45,36," + aDark + ")!important}" + ".__zp_wg_oname{color:#f2ead9!important}" + ".__zp_wg_otime{color:#b9c2d6!important}" + ".__zp_wg_outlab{color:#c9a98a!important}"
                       + "#__zp_viewbar{background:rgba(14,18,28,.62)!important;border:1px solid rgba(255,255,255,.30)!important;box-shadow:0 6px 22px rgba(0,0,0,.45)!important}"
                       + "#__zp_viewbar button{color:#dfe5f2!important}" + "#__zp_viewbar button.__zp_vb_on{background:rgba(249,115,22,.94)!important;color:#fff!important}"
                       + ".lesson-row.ended .lesson-name{text-decoration:line-through!important;text-decoration-color:#ff7fa5!important;text-decoration-thickness:1.5px!important;color:#9ca3af!important;opacity:1!important}"
                       + ".lesson-row.ongoing{background:linear-gradient(90deg,rgba(249,115,22,.48),rgba(249,115,22,.18))!important;box-shadow:inset 4px 0 0 0 #fb923c,inset 0 0 0 1.5px rgba(255,183,110,.60),0 2px 10px rgba(0,0,0,.38)!important}"
                       + ".lesson-row.ongoing .lesson-name{color:#ffdcb4!important;font-weight:700!important;opacity:1!important}"
                       + ".lesson-row.ongoing .lesson-time,.lesson-row.ongoing .lesson-loc{color:#ffcf9a!important}" + ".lesson-row.ongoing .badge-live{background:#f97316!important;color:#fff!important}";
            }
            // The stylesheet is also stored in __zp_skinCss, and the observers are installed only
            // once. A later call therefore updates what __zp_skinEnsure restores without adding
            // observers. Ensure rebuilds the style when it is missing or shorter than 64
            // characters, then repaints the bar. The second observer watches direct children of
            // the root element, so replacing the head is noticed. 'no-body' is returned after the
            // style is written but before the wall div is added. __zp_applyBarGlass is redefined
            // on every call with the current blur image and glass flag, and it offsets the image
            // by the card's position relative to the bar. With the card at 10,10 and the bar at
            // 100,380, the offset is -90px -370px.
            return "(function(){try{"
                 + "var id='" + SkinStyleId + "';"
                 + "var st=document.getElementById(id);"
                 + "if(!st){st=document.createElement('style');st.id=id;"
                 + "(document.head||document.documentElement).appendChild(st);}"
                 + "st.textContent='" + EscapeForJsSingleQuoted(bgCss) + "';"
                 + "window.__zp_skinCss='" + EscapeForJsSingleQuoted(bgCss) + "';"
                 + "if(!window.__zp_skinWatch){"
                 + "window.__zp_skinWatch=1;"
                 + "window.__zp_skinEnsure=function(){try{"
                 + "var s=document.getElementById('" + SkinStyleId + "');"
                 + "if(!s||!s.textContent||s.textContent.length<64){"
                 + "  if(s&&s.parentNode){s.parentNode.removeChild(s);}"
                 + "  s=document.createElement('style');s.id='" + SkinStyleId + "';"
                 + "  s.textContent=window.__zp_skinCss;"
                 + "  (document.head||document.documentElement).appendChild(s);"
                 + "  if(window.__zp_applyBarGlass){window.__zp_applyBarGlass();}"
                 + "}"
                 + "}catch(e){}};"
                 + "try{new MutationObserver(window.__zp_skinEnsure).observe((document.head||document.documentElement),{childList:true,subtree:true,characterData:true});}catch(e){}"
                 + "try{new MutationObserver(window.__zp_skinEnsure).observe(document.documentElement,{childList:true});}catch(e){}"
                 + "}"
                 + "var wid='" + WallLayerId + "';"
                 + "var wd=document.getElementById(wid);"
                 + "if(" + (has ? "1" : "0") + "){"
                 + "  if(!document.body){return 'no-body';}"
                 + "  if(!wd){wd=document.createElement('div');wd.id=wid;"
                 + "    document.body.insertBefore(wd,document.body.firstChild);}"
                 + "}else if(wd&&wd.parentNode){wd.parentNode.removeChild(wd);wd=null;}"
                 + "window.__zp_skin={wall:" + (has ? 1 : 0) + ",a:" + a + ",glass:" + (glass ? 1 : 0) + ",blur:" + b + ",dark:" + (dark ? 1 : 0) + ",blurWall:" + (hasBlur ? 1 : 0) + "};"
                 // 按钮栏毛玻璃：把卡片 blur 底图按卡片与按钮栏的相对位置铺到按钮栏上
                 + "window.__zp_applyBarGlass=function(){try{"
                 + "var bar=document.getElementById('" + ViewBarId + "');if(!bar)return;"
                 + "var card=document.querySelector('.widget-card');if(!card)return;"
                 + "var url='" + EscapeForJsSingleQuoted(hasBlur ? blurWallDataUrl : "") + "';"
                 + "if(!url||" + (glass ? "0" : "1") + "){"
                 + "  bar.style.backgroundImage='';bar.style.backgroundSize='';"
                 + "  bar.style.backgroundPosition='';bar.style.backgroundRepeat='';return;}"
                 + "var br=bar.getBoundingClientRect(),cr=card.getBoundingClientRect();"
                 + "if(!br.width||!cr.width)return;"
                 + "bar.style.backgroundImage=\"linear-gradient(180deg,rgba(255,255,255,.42),rgba(255,255,255,.30)),url('\"+url+\"')\";"
                 + "bar.style.backgroundSize='100% 100%,'+cr.width+'px '+cr.height+'px';"
                 + "bar.style.backgroundPosition='0 0,'+Math.round(cr.left-br.left)+'px '+Math.round(cr.top-br.top)+'px';"
                 + "bar.style.backgroundRepeat='no-repeat,no-repeat';"
                 + "}catch(e){}};"
                 + "window.__zp_applyBarGlass();"
                 + "return 'skin-applied|wall=" + (has ? 1 : 0) + "|a=" + a + "|glass=" + (glass ? 1 : 0) + "|blur=" + b + "|dark=" + (dark ? 1 : 0) + "|blurWall=" + (hasBlur ? 1 : 0) + "|wallEl='+((wd||document.getElementById(wid))?1:0);}"
                 + "catch(e){return 'err|'+e.message;}})()";
        }

        // 隐藏已注入的全屏背景层（__zp_wg_wall），让页面回到透明态
        public static string HideWallLayerScript()
        {
            // Hides the wall layer with an inline display:none and keeps the element in the
            // document. It returns 'wall-hidden' or 'no-wall'.
            return "(function(){try{var wd=document.getElementById('" + WallLayerId + "');"
                 + "if(wd){wd.style.display='none';return 'wall-hidden';}return 'no-wall';}"
                 + "catch(e){return 'err|'+e.message;}})()";
        }

        // 防御性转义，用于拼入 JS 单引号字符串
        private static string EscapeForJsSingleQuoted(string s)
        {
            // Null and empty input both give '', so callers can pass either.
            if (string.IsNullOrEmpty(s))
            {
                // An empty result leaves an empty JS literal in the generated script.
                return "";
            }
            // Backslashes must be doubled before quotes are escaped. Otherwise the backslash added
            // before each quote would be doubled again. Example: a'b\c becomes a\'b\\c. CR is
            // dropped and LF becomes a space, so CRLF yields a single space.
            return s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", " ");
        }

        // 诊断用 DOM dump（只读；取 button/a/role=button/svg/图标类相关元素 的 类名 + 裁剪文本 + 矩形）
        public static string DomDumpScript()
        {
            // Lists at most 140 matching elements with tag, class (cut to 44 characters),
            // position, size and text (cut to 24). The n= header still counts every match.
            // Non-string className values, as on SVG elements, are converted with toString.
            return "(function(){try{"
                 + "var sel='button,a,[role=button],svg,[class*=btn],[class*=icon],[class*=refresh],[class*=action],[class*=tool],[class*=more],[class*=menu],[onclick]';"
                 + "var els=document.querySelectorAll(sel);"
                 + "var out=[];for(var i=0;i<els.length&&i<140;i++){"
                 + "var e=els[i];var r=e.getBoundingClientRect();"
                 + "var cls=(e.className&&e.className.toString)?e.className.toString():'';"
                 + "if(cls.length>44)cls=cls.substring(0,44);"
                 + "var txt=(e.textContent||'').replace(/\\s+/g,' ').trim();"
                 + "if(txt.length>24)txt=txt.substring(0,24);"
                 + "out.push(i+' <'+e.tagName.toLowerCase()+'> ['+cls+'] @'+Math.round(r.left)+','+Math.round(r.top)+' '+Math.round(r.width)+'x'+Math.round(r.height)+' t='+txt);}"
                 + "return 'DOM|n='+els.length+'\\n'+out.join('\\n');"
                 + "}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Decides without hysteresis, by passing previous=null.
        /// </summary>
        public static bool IsDarkCard(double wallLum, double bgAlpha, bool glass)
        {
            // With no previous result, every estimate is compared straight against 0.35.
            return IsDarkCard(wallLum, bgAlpha, glass, null);
        }

        // 估成品卡片底色亮度，判断是否深色背景；wallLum<0 为无壁纸（恒为浅色）；
        // previous 用于死区保持：估算值落在死区 |L-0.35|≤0.06 且给出上次结果时沿用上次
        public static bool IsDarkCard(double wallLum, double bgAlpha, bool glass, bool? previous)
        {
            // Treats any negative luminance as no wallpaper.
            if (wallLum < 0)
            {
                // Without a wallpaper the card is always treated as light.
                return false;
            }
            // Same tint formula as CardSkinScript, so the estimate matches the applied skin.
            var a = glass ? Math.Min(0.10, bgAlpha * 0.12) : bgAlpha;
            // Blends wallpaper luminance with white at the tint alpha. wallLum 0.2 with bgAlpha
            // 0.5 and no glass gives 0.6, which is light. With glass, a is 0.06, giving 0.248,
            // which is dark.
            var eff = wallLum * (1 - a) + a;
            // The dead zone covers estimates from 0.29 to 0.41. An estimate of 0.38 keeps a
            // previous dark result, but counts as light when there is no previous value.
            if (previous.HasValue && Math.Abs(eff - 0.35) <= 0.06)
            {
                // Inside the dead zone, the earlier result is returned, so small luminance changes
                // do not flip the palette back and forth.
                return previous.Value;
            }
            // Below 0.35 the card counts as dark.
            return eff < 0.35;
        }

        /// <summary>
        /// Reads the applied skin back from computed styles and from the __zp_skin settings
        /// snapshot.
        /// </summary>
        public static string SkinProbeScript()
        {
            // alpha is the fourth component of the card's computed rgba colour, 1 for a plain rgb
            // value, and -1 when no colour matches. wall=1 when the wall's computed background
            // image contains 'data:'. The js field echoes wall, a, glass and blur as recorded by
            // CardSkinScript, with '-' for each field when no skin was applied.
            return "(function(){try{"
                 + "var wd=document.getElementById('" + WallLayerId + "');"
                 + "var wi=wd?getComputedStyle(wd).backgroundImage||'':'';"
                 + "var c=document.querySelector('.widget-card');"
                 + "var bg=c?getComputedStyle(c).backgroundColor:'none';"
                 + "var m=/rgba?\\(([^)]*)\\)/.exec(bg);var alpha=-1;"
                 + "if(m){var p=m[1].split(',');if(p.length>=4){alpha=parseFloat(p[3]);}else{alpha=1;}}"
                 + "var blur=c?getComputedStyle(c).backdropFilter:'none';"
                 + "var sh=c?getComputedStyle(c).backgroundImage:'none';"
                 + "var bar=document.getElementById('__zp_viewbar')?1:0;"
                 + "var be=document.getElementById('__zp_viewbar');"
                 + "var bBg=be?getComputedStyle(be).backgroundColor:'none';"
                 + "var bBf=be?getComputedStyle(be).backdropFilter:'none';"
                 + "var bon=be?be.querySelector('.__zp_vb_on'):null;"
                 + "var bOn=bon?getComputedStyle(bon).backgroundColor:'none';"
                 + "var bImg=be?(getComputedStyle(be).backgroundImage||''):'';var bImgOk=(bImg.indexOf('url(')>=0)?1:0;"
                 + "var ovf=getComputedStyle(document.body).overflow+'>'+getComputedStyle(document.documentElement).overflow;"
                 + "var s=window.__zp_skin||{};"
                 + "return 'skin|wall='+((wi.indexOf('data:')>=0)?1:0)+'|wallEl='+(wd?1:0)+'|alpha='+alpha+'|blur='+(blur&&blur!=='none'?1:0)+'|sheen='+((sh&&sh.indexOf('gradient')>=0)?1:0)+'|dark='+(s.dark!==undefined?s.dark:'-')+'|blurWall='+(s.blurWall!==undefined?s.blurWall:'-')+'|cardImg='+((sh&&sh.indexOf('url(')>=0)?1:0)+'|bar='+bar+'|vbarBg='+bBg+'|vbarBlur='+(bBf&&bBf!=='none'?1:0)+'|vbarOn='+bOn+'|vbarImg='+bImgOk+'|ovf='+ovf+'|js='+(s.wall!==undefined?s.wall:'-')+','+(s.a!==undefined?s.a:'-')+','+(s.glass!==undefined?s.glass:'-')+','+(s.blur!==undefined?s.blur:'-');}"
                 + "catch(e){return 'err|'+e.message;}})()";
        }

        // 深色配色探针：采样课表行/周视图格子 文字色、视图按钮栏底色 + 当前深色态
        public static string DarkPaletteProbeScript()
        {
            // col2 returns the colour of the first selector in its list that matches anything. A
            // name colour can therefore come from a lesson, a chip or a week cell, depending on
            // the current view.
            return "(function(){try{"
                 + "function col2(a){for(var i=0;i<a.length;i++){var e=document.querySelector(a[i]);"
                 + "  if(e)return getComputedStyle(e).color;}return 'none';}"
                 + "var name=col2(['.lesson-name','.chip-name','.__zp_wg_cell']);"
                 + "var time=col2(['.lesson-time','.__zp_wg_time']);"
                 + "var b=document.getElementById('" + ViewBarId + "');"
                 + "var bg=b?getComputedStyle(b).backgroundColor:'none';"
                 + "var s=window.__zp_skin||{};"
                 + "return 'dp|name='+name+'|time='+time+'|vbarBg='+bg+'|dark='+(s.dark!==undefined?s.dark:'-');}"
                 + "catch(e){return 'err|'+e.message;}})()";
        }

        // 视图切换按钮栏几何探针：位置 + 与卡片内容区/底边的关系（判定按钮栏是否遮挡卡片内容）
        // content bottom = 卡片边框底 - 卡片 paddingBottom
        public static string ViewBarGeometryScript()
        {
            // contentBottom is the card bottom minus its bottom padding: a card ending at 500 with
            // 46px padding gives 454. overlapContent=1 when the bar top lies above that line and
            // the bar bottom lies below the card top.
            return "(function(){try{"
                 + "var b=document.getElementById('" + ViewBarId + "');"
                 + "if(!b){return 'vb|missing';}"
                 + "var r=b.getBoundingClientRect();"
                 + "var c=document.querySelector('.widget-card');"
                 + "var cr=c?c.getBoundingClientRect():null;var cs=c?getComputedStyle(c):null;"
                 + "var pb=cs?parseFloat(cs.paddingBottom)||0:0;"
                 + "var cardBottom=cr?cr.bottom:0;"
                 + "var contentBottom=cr?(cr.bottom-pb):0;"
                 + "var overlap=(r.top<contentBottom&&r.bottom>cr.top)?1:0;"
                 + "return 'vb|x='+Math.round(r.left)+'|y='+Math.round(r.top)+'|w='+Math.round(r.width)"
                 + "+'|h='+Math.round(r.height)+'|vbBottom='+Math.round(r.bottom)"
                 + "+'|contentBottom='+Math.round(contentBottom)+'|cardBottom='+Math.round(cardBottom)"
                 + "+'|padBottom='+Math.round(pb)+'|overlapContent='+overlap"
                 + "+'|vw='+window.innerWidth+'|vh='+window.innerHeight;"
                 + "}catch(e){return 'err|'+e.message;}})()";
        }

        // 卡片留白探针：量 .widget-card、.widget-page 盒模型、周网格边距与按钮栏位置（sbw = 滚动条宽）
        public static string CardGapProbeScript()
        {
            // gapL is measured from the card's left edge to the first week day header, and gapR
            // from the last header to the card's right edge; both are -1 without a rebuilt grid.
            // sbw is viewport width minus the root's client width, so a visible vertical scrollbar
            // shows as a positive number. kids describes at most the first six children of the
            // card.
            return "(function(){try{function R(x){return Math.round(x);}"
                 + "function kidsDesc(c){var ks=c.children,d=[];"
                 + "  for(var i=0;i<ks.length&&i<6;i++){var k=ks[i];var kr=k.getBoundingClientRect();"
                 + "    var kc=getComputedStyle(k);"
                 + "    d.push((k.tagName+'.'+((k.className||'').split(' ')[0]||'')).slice(0,26)"
                 + "      +'['+R(kr.left)+','+R(kr.top)+','+R(kr.right)+','+R(kr.bottom)+' w='+R(kr.width)+' h='+R(kr.height)+']'"
                 + "      +' p='+kc.paddingTop+'/'+kc.paddingRight+'/'+kc.paddingBottom+'/'+kc.paddingLeft"
                 + "      +' m='+kc.marginTop+'/'+kc.marginRight+'/'+kc.marginBottom+'/'+kc.marginLeft"
                 + "      +' d='+kc.display+' h='+kc.height);}"
                 + "  return d.join(' ~ ');}"
                 + "var c=document.querySelector('.widget-card');if(!c){return 'gap|no-card';}"
                 + "var p=document.querySelector('.widget-page');"
                 + "var cr=c.getBoundingClientRect();var cs=getComputedStyle(c);"
                 + "var ps=p?getComputedStyle(p):null;var pr=p?p.getBoundingClientRect():null;"
                 + "var de=document.documentElement;"
                 + "var wg=document.getElementById('" + WeekGridId + "');"
                 + "var wr=wg?wg.getBoundingClientRect():null;"
                 + "var ds=wg?wg.querySelectorAll('.__zp_wg_day'):[];"
                 + "var f=ds.length?ds[0].getBoundingClientRect():null;"
                 + "var l=ds.length?ds[ds.length-1].getBoundingClientRect():null;"
                 + "var b=document.getElementById('" + ViewBarId + "');"
                 + "var br=b?b.getBoundingClientRect():null;"
                 + "return 'gap|card='+R(cr.left)+','+R(cr.top)+','+R(cr.right)+','+R(cr.bottom)"
                 + "+'|cardWH='+R(cr.width)+'x'+R(cr.height)"
                 + "+'|cardPadT/R/B/L='+cs.paddingTop+'/'+cs.paddingRight+'/'+cs.paddingBottom+'/'+cs.paddingLeft"
                 + "+'|pagePadT/R/B/L='+(ps?ps.paddingTop+'/'+ps.paddingRight+'/'+ps.paddingBottom+'/'+ps.paddingLeft:'-')"
                 + "+'|pageBox='+(pr?R(pr.left)+','+R(pr.top)+','+R(pr.right)+','+R(pr.bottom):'-')"
                 + "+'|wgBox='+(wr?R(wr.left)+','+R(wr.top)+','+R(wr.right)+','+R(wr.bottom):'-')"
                 + "+'|day1='+(f?R(f.left)+'..'+R(f.right):'-')+'|dayN='+(l?R(l.left)+'..'+R(l.right):'-')"
                 + "+'|gapL='+(f?R(f.left-cr.left):-1)+'|gapR='+(l?R(cr.right-l.right):-1)"
                 + "+'|gapT='+(wr?R(wr.top-cr.top):-1)"
                 + "+'|barBottom='+(br?R(br.bottom):-1)+'|barGap='+(br?R(cr.bottom-br.bottom):-1)"
                 + "+'|vw='+window.innerWidth+'|vh='+window.innerHeight"
                 + "+'|docW='+de.clientWidth+'|docH='+de.clientHeight"
                 + "+'|sbw='+(window.innerWidth-de.clientWidth)"
                 + "+'|bodySW='+document.body.scrollWidth+'|bodyCW='+document.body.clientWidth"
                 + "+'|kids='+kidsDesc(c);"
                 + "}catch(e){return 'err|'+e.message;}})()";
        }

        // 周视图时间列居中：测 .__zp_wg_time/.__zp_wg_cell 的弹性方向、对齐与高亮计数
        public static string WeekCenterProbeScript()
        {
            // Reads the first time label and the first school cell. timeLines is 2 when the label
            // was split into start and end, and 0 when it holds one plain string. It also counts
            // the current now, next and done highlights.
            return "(function(){try{"
                 + "var wrap=document.getElementById('" + WeekGridId + "');"
                 + "if(!wrap){return 'wc|no-grid';}"
                 + "var t=wrap.querySelector('.__zp_wg_time'),c=wrap.querySelector('.__zp_wg_cell');"
                 + "if(!t||!c){return 'wc|no-node';}"
                 + "var ts=getComputedStyle(t),cs=getComputedStyle(c);"
                 + "var lines=t.querySelectorAll('b,i').length;"
                 + "var now=wrap.querySelectorAll('.__zp_wg_now').length;"
                 + "var next=wrap.querySelectorAll('.__zp_wg_next').length;"
                 + "var done=wrap.querySelectorAll('.__zp_wg_done').length;"
                 + "var firstSlot=c.getAttribute('data-slot')||'';"
                 + "return 'wc|timeDir='+ts.flexDirection+'|timeAlign='+ts.alignItems+'/'+ts.justifyContent"
                 + "+'|cellDir='+cs.flexDirection+'|cellAlign='+cs.alignItems+'/'+cs.justifyContent"
                 + "+'|timeLines='+lines+'|now='+now+'|next='+next+'|done='+done+'|slot='+firstSlot;"
                 + "}catch(e){return 'err|'+e.message;}})()";
        }

        // 课表行/chip 内部 DOM 探针（结构诊断，只读）
        public static string ChipDumpScript()
        {
            // Returns the classes and the first 240 characters of inner HTML of the first chip,
            // falling back to the first lesson row, or 'no-chip'.
            return "(function(){try{var c=document.querySelector('.chip');if(!c){c=document.querySelector('.lesson-row');}return c?('chip|'+(c.className||'')+'|'+(c.innerHTML||'').replace(/\\s+/g,' ').slice(0,240)):'no-chip';}catch(e){return 'err|'+e.message;}})()";
        }

        // 今日卡片探针（只读）：依次试 .lesson-row / .chip / .day-card / .lesson-main 等候选选择器，
        // 列出命中行的 className、文本、时间判定以及状态文案标记
        public static string TodayChipDumpScript()
        {
            // Uses the first candidate selector that matches anything and lists up to 20 matches.
            // The past field holds one of three states: at 09:30, a '09:05-09:45' item reads now,
            // at 10:00 it reads past, and 'no-time' means no time range could be parsed. flag
            // marks items whose text contains one of the status words.
            return "(function(){try{"
                 + "function nowMin(){var d=new Date();return d.getHours()*60+d.getMinutes();}"
                 + "function parseT(s){var m=/(\\d{1,2}):(\\d{2})\\s*[-~—]\\s*(\\d{1,2}):(\\d{2})/.exec(s||'');"
                 + "  return m?[(+m[1])*60+(+m[2]),(+m[3])*60+(+m[4])]:null;}"
                 + "var sel=['.lesson-row','.chip','.day-card','.lesson-main','.lesson-item','.course-row','.today-lesson'];"
                 + "var found=null,used='';"
                 + "for(var i=0;i<sel.length;i++){var n=document.querySelectorAll(sel[i]);"
                 + "  if(n.length){found=n;used=sel[i];break;}}"
                 + "if(!found){return 'no-lesson|body='+((document.body?document.body.innerText:'').replace(/\\s+/g,' ').slice(0,160));}"
                 + "var out=[],nm=nowMin();"
                 + "for(var i=0;i<found.length&&i<20;i++){var e=found[i];"
                 + "  var cls=(e.className&&e.className.toString)?e.className.toString():'';"
                 + "  var txt=(e.textContent||'').replace(/\\s+/g,' ').trim();"
                 + "  var tm=e.querySelector('.lesson-time,.chip-time,time,[class*=time]');"
                 + "  var t=(tm?tm.textContent:'').replace(/\\s+/g,' ').trim();"
                 + "  var tt=parseT(t);var past=tt&&nm>=tt[1]?'past':(tt&&nm>=tt[0]?'now':'future');"
                 + "  var flag=/上课中|下一节|已结束|已完成|已上|结束/.test(txt)?'FLAG':'--';"
                 + "  out.push(i+'|cls='+cls+'|t='+t+'|past='+(tt?past:'no-time')+'|flag='+flag+'|txt='+txt.slice(0,60));}"
                 + "return 'sel='+used+'|n='+found.length+'\\n'+out.join('\\n');"
                 + "}catch(e){return 'err|'+e.message;}})()";
        }

        // 划掉诊断探针（只读）：课表 .lesson-row.ended / 周视图 .chip.ended 的 text-decoration 与颜色
        public static string StrikeProbeScript()
        {
            // Takes the first ended lesson name, falling back to the first ended chip name, and
            // reports whether its computed decoration includes line-through. 'no-ended' means
            // neither kind exists.
            return "(function(){try{"
                 + "function probe(sel){"
                 + "  var n=document.querySelectorAll(sel);"
                 + "  if(!n.length){return null;}"
                 + "  var e=n[0];var cs=getComputedStyle(e);"
                 + "  return {n:n.length,strike:(cs.textDecorationLine||cs.textDecoration||''),"
                 + "          col:(cs.textDecorationColor||cs.color||''),tx:(cs.color||''),tid:sel};}"
                 + "var a=probe('.lesson-row.ended .lesson-name');"
                 + "var b=probe('.chip.ended .chip-name');"
                 + "var allEnded=document.querySelectorAll('.lesson-row.ended,.chip.ended').length;"
                 + "var allRow=document.querySelectorAll('.lesson-row').length;"
                 + "var allChip=document.querySelectorAll('.chip').length;"
                 + "var pick=a||b;"
                 + "return 'row='+allRow+'|chip='+allChip+'|ended='+allEnded+'|strike='+(pick?(pick.strike.indexOf('line-through')>=0?'line-through':'none'):'no-ended')"
                 + "+'|color='+(pick?pick.col:'-')+'|txcolor='+(pick?pick.tx:'-')+'|sel='+(pick?pick.tid:'none');"
                 + "}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Fires mousedown, mouseup and click on the topmost element at a CSS-pixel point.
        /// </summary>
        public static string SyntheticClickScript(double cssX, double cssY)
        {
            // Events are aimed at the centre of the hit element, not the given point.
            // elementFromPoint returns null outside the viewport, which gives 'no-el'.
            return "(function(){try{"
                 + "var el=document.elementFromPoint(" + Fmt(cssX) + "," + Fmt(cssY) + ");"
                 + "if(!el){return 'no-el';}"
                 + "var r=el.getBoundingClientRect();"
                 + "var cx=r.left+r.width/2,cy=r.top+r.height/2;"
                 + "['mousedown','mouseup','click'].forEach(function(t){"
                 + "  var e=new MouseEvent(t,{bubbles:true,cancelable:true,view:window,clientX:cx,clientY:cy});"
                 + "  el.dispatchEvent(e);});"
                 + "var tag=(el.tagName||'').toLowerCase();"
                 + "var cls=typeof el.className==='string'?el.className:'';"
                 + "return 'click|'+tag+'|'+String(cls).slice(0,50);}"
                 + "catch(e){return 'err|'+e.message;}})()";
        }

        // 今日 / 本周视图切换按钮栏（替代已隐藏的分段器）
        public static string ViewSwitchBarScript()
        {
            // 极简小按钮条；定位固定于卡片底部上方；z-index 置顶
            var css = "#" + ViewBarId + "{position:fixed;bottom:8px;left:50%;transform:translateX(-50%);z-index:2147483000;display:none;align-items:center;gap:2px;padding:3px;border-radius:999px;background:rgba(255,255,255,.86);backdrop-filter:blur(8px);box-shadow:0 2px 12px rgba(0,0,0,.18);font-family:inherit;}" +
                      "#" + ViewBarId + " button{border:0;background:transparent;padding:5px 18px;font-size:12px;line-height:1.4;border-radius:999px;color:#666;cursor:pointer;font-family:inherit;}" +
                      "#" + ViewBarId + " button.__zp_vb_on{background:#f97316;color:#fff;font-weight:600;}";
            // No token means no bar and no DOM change. The bar starts hidden and is shown after
            // placement. place() sets bottom to viewport height minus card bottom plus 8, at least
            // 2: height 600 with the card ending at 560 gives 48px. A click on a gap picks the
            // button containing the point, otherwise the nearest centre. The bar only posts
            // 'zp-view|v' and highlights its button; it does not switch the page view itself.
            // mark() syncs the highlight from the page's active segment. When the body is missing,
            // building waits for DOMContentLoaded and the script returns 'bar-deferred'.
            return "(function(){try{"
                 + "var tok='';try{tok=window.localStorage.getItem('" + PersistTokenKey + "')||'';}catch(e){}"
                 + "if(!tok){return 'no-token';}"
                 + "if(document.getElementById('" + ViewBarId + "')){return 'dup';}"
                 + "function build(){"
                 + "if(!document.body){return;}"
                 + "var st=document.createElement('style');st.textContent='" + css.Replace("'", "\\'") + "';"
                 + "(document.head||document.documentElement).appendChild(st);"
                 + "var bar=document.createElement('div');bar.id='" + ViewBarId + "';"
                 + "var bt=document.createElement('button');bt.textContent='今日';bt.setAttribute('data-v','today');"
                 + "var bw=document.createElement('button');bw.textContent='本周';bw.setAttribute('data-v','week');"
                 + "bar.appendChild(bt);bar.appendChild(bw);document.body.appendChild(bar);"
                 + "function place(){var c=document.querySelector('.widget-card');"
                 + "  if(!c){return;}"
                 + "  var r=c.getBoundingClientRect();"
                 + "  var b=(window.innerHeight||0)-r.bottom+8;if(!(b>2)){b=2;}"
                 + "  bar.style.bottom=b+'px';"
                 // 每次 place 后按当前卡片几何重算按钮栏背景
                 + "  try{if(window.__zp_applyBarGlass)window.__zp_applyBarGlass();}catch(e){}}"
                 + "window.__zp_vb_place=place;"
                 + "window.addEventListener('resize',place);"
                 + "setInterval(function(){try{place();}catch(e){}},1500);"
                 + "bar.addEventListener('click',function(ev){"
                 + "  var t=ev.target,v=(t&&t.getAttribute)?t.getAttribute('data-v'):null;"
                 + "  if(!v){var bs=bar.querySelectorAll('button[data-v]'),best=null,bd=1e9;"
                 + "    for(var i=0;i<bs.length;i++){var r=bs[i].getBoundingClientRect();"
                 + "      var bx=r.left+r.width/2,by=r.top+r.height/2;"
                 + "      var dx=ev.clientX-bx,dy=ev.clientY-by;"
                 + "      if(ev.clientX>=r.left&&ev.clientX<=r.right&&ev.clientY>=r.top&&ev.clientY<=r.bottom){best=bs[i];break;}"
                 + "      var d=dx*dx+dy*dy;if(d<bd){bd=d;best=bs[i];}}"
                 + "    if(best)v=best.getAttribute('data-v');}"
                 + "  if(v){try{window.chrome.webview.postMessage('zp-view|'+v);}catch(e){}"
                 + "  var bs2=bar.querySelectorAll('button');"
                 + "  for(var j=0;j<bs2.length;j++){bs2[j].className=(bs2[j].getAttribute('data-v')===v)?'__zp_vb_on':'';}}"
                 + "});"
                 + "function mark(){var a=document.querySelector('.seg-item.active');"
                 + "  if(!a){return;}var t=(a.textContent||'');"
                 + "  var v=t.indexOf('周')>=0?'week':'today';"
                 + "  var bs=bar.querySelectorAll('button');"
                 + "  for(var i=0;i<bs.length;i++){bs[i].className=(bs[i].getAttribute('data-v')===v)?'__zp_vb_on':'';}}"
                 + "window.__zp_vb_mark=mark;"
                 + "try{if(window.__zp_applyBarGlass)window.__zp_applyBarGlass();}catch(e){}"
                 + "setTimeout(function(){try{if(window.__zp_applyBarGlass)window.__zp_applyBarGlass();}catch(e){}},600);"
                 + "setTimeout(function(){try{mark();place();}catch(e){}},1200);"
                 + "setTimeout(function(){try{mark();place();}catch(e){}},3000);"
                 + "setTimeout(function(){try{mark();place();}catch(e){}},6000);"
                 + "bar.style.display='flex';place();}"
                 + "if(document.body){build();return 'bar-on';}"
                 + "document.addEventListener('DOMContentLoaded',function(){try{build();}catch(e){}});"
                 + "return 'bar-deferred';}catch(e){return 'err|'+e.message;}})()";
        }

        // 探针：页面是否含引导蒙层 / footer display / refresh-btn display / 注入 style 长度（诊断，只读）
        public static string ShellStateProbeScript()
        {
            // shellStyle is -1 when the shell style element is missing. zoom is 1 when the body
            // has no numeric inline zoom.
            return "(function(){try{var g=document.querySelector('.guide-mask');var f=document.querySelector('.footer');var fd=f?getComputedStyle(f).display:'no-footer';"
                 + "var rb=document.querySelector('.refresh-btn');var rd=rb?getComputedStyle(rb).display:'no-btn';"
                 + "var flag=window.localStorage.getItem('" + GuideSeenKey + "')||'';"
                 + "var lay=document.getElementById('" + LayoutStyleId + "')?1:0;"
                 + "var sh=document.getElementById('__zp_shell_style');"
                 + "return 'guide='+(g?1:0)+'|footer='+fd+'|refreshBtn='+rd+'|flag='+flag+'|layout='+lay+'|shellStyle='+(sh?sh.textContent.length:-1)+'|zoom='+(parseFloat(document.body&&document.body.style.zoom)||1);}"
                 + "catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Formats numbers for splicing into JS and CSS with a dot decimal regardless of the
        /// current culture, and without group separators.
        /// </summary>
        private static string Fmt(double v)
        {
            // '0.###' drops trailing zeros and rounds to three places: 2.0 becomes '2' and 1.23456
            // becomes '1.235'.
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // Esc 监听：页面内按 Esc 时通知宿主关闭窗口
        public static string EscCloseHookScript()
        {
            // The __zpEscHooked flag keeps repeat injections from adding a second listener. The
            // listener registers in the capture phase, so it sees Escape before handlers on inner
            // elements. It posts only when the host bridge object exists.
            return "(function(){try{"
                 + "if(window.__zpEscHooked){return 'already';}"
                 + "window.__zpEscHooked=true;"
                 + "window.addEventListener('keydown',function(e){"
                 + "if(e.key==='Escape'&&window.chrome&&window.chrome.webview){"
                 + "window.chrome.webview.postMessage('" + CloseMessage + "');"
                 + "}},true);"
                 + "return 'esc-hooked';"
                 + "}catch(e){return 'err|'+e.message;}})()";
        }

        // 只读探测：枚举可见 <input> 的坐标/类型/placeholder/value，并返回 count
        public static string InputDumpScript()
        {
            // n counts every input, but only inputs wider than 20px, taller than 10px and with a
            // top between -20 and the viewport height are listed. Each entry is
            // 'index:type:label:value:cx:cy:DR', where D and R are disabled and read-only as 0 or
            // 1. The index is the position among all inputs, matching InputValueScript.
            return "(function(){try{var inputs=document.querySelectorAll('input');var out=[];var n=inputs.length;"
                 + "for(var i=0;i<n;i++){var e=inputs[i];var r=e.getBoundingClientRect();"
                 + "if(r.width>20&&r.height>10&&r.top>=-20&&r.top<window.innerHeight){"
                 + "out.push(i+':'+(e.type||'')+':'+(e.placeholder||e.name||e.id||'-')+':'+(e.value||'-')+':'+Math.round(r.left+r.width/2)+':'+Math.round(r.top+r.height/2)+':'+(e.disabled?1:0)+(e.readOnly?1:0));}}"
                 + "return 'n='+n+'|'+out.join(';');}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Reads the value of the input at a position among all inputs on the page.
        /// </summary>
        public static string InputValueScript(int index)
        {
            return "(function(){try{var e=document.querySelectorAll('input')[" + index.ToString() + "];return 'v|'+(e?(e.value||'<empty>'):'<none>');}catch(e){return 'err|'+e.message;}})()";
        }

        /// <summary>
        /// Finds the first visible checkbox and reports its centre and checked state.
        /// </summary>
        public static string FindCheckboxScript()
        {
            // 'nocb|0|0|n=' and the error form keep coordinates in the second and third fields, so
            // the result splits the same way on every path.
            return "(function(){try{var L=document.querySelectorAll('input[type=checkbox]'),n=L.length;"
                 + "for(var i=0;i<n;i++){var e=L[i],r=e.getBoundingClientRect();"
                 + "if(r.width>5&&r.height>5&&r.top>=0&&r.top<window.innerHeight){"
                 + "return 'ok|'+Math.round(r.left+r.width/2)+'|'+Math.round(r.top+r.height/2)+'|checked='+(e.checked?1:0)+'|n='+n;}}"
                 + "return 'nocb|0|0|n='+n;}catch(e){return 'err|0|0|'+e.message;}})()";
        }

        /// <summary>
        /// Reports the focused element as 'focus|tag|type|name-or-id'.
        /// </summary>
        public static string FocusProbeScript()
        {
            // The '{}' fallback keeps the property reads safe when activeElement is null, giving
            // 'focus|||'.
            return "(function(){try{var a=document.activeElement||{};return 'focus|'+(a.tagName||'')+'|'+(a.type||'')+'|'+(a.name||a.id||'');}catch(e){return 'err';}})()";
        }

        public static string FocusValueScript()
        {
            // Checking for undefined separates elements without a value property from inputs whose
            // value is ''.
            return "(function(){try{var a=document.activeElement;if(!a||a.value===undefined){return 'value|<none>';}return 'value|'+a.value;}catch(e){return 'err';}})()";
        }

        /// <summary>
        /// Returns 'cb|1' or 'cb|0' for the first visible checkbox, and 'cb|-1' when there is none.
        /// </summary>
        public static string CheckboxStateScript()
        {
            // Uses the same visibility test as FindCheckboxScript, so both probes pick the same
            // box.
            return "(function(){try{var L=document.querySelectorAll('input[type=checkbox]');"
                 + "for(var i=0;i<L.length;i++){var r=L[i].getBoundingClientRect();"
                 + "if(r.width>5&&r.height>5&&r.top>=0&&r.top<window.innerHeight){"
                 + "return 'cb|'+(L[i].checked?1:0);}}"
                 + "return 'cb|-1';}catch(e){return 'err';}})()";
        }

        // ExecuteScript 返回 JSON 字面：指标字符串 → "\"logged|123\""，错误路径常见 null
        public static string UnwrapJson(string raw)
        {
            // Null or empty input yields '', which ActionOf and the Is* checks treat as no state.
            if (string.IsNullOrEmpty(raw))
            {
                // An empty string rather than null, so callers can use string methods without null
                // checks.
                return "";
            }
            // Surrounding whitespace is removed before the quote test, so ' "x" ' still unwraps.
            raw = raw.Trim();
            // Only a matching pair of outer quotes is removed. A bare null literal has no quotes
            // and passes through as the text null.
            if (raw.Length >= 2 && raw[0] == '"' && raw[raw.Length - 1] == '"')
            {
                // '"logged|123"' becomes 'logged|123'.
                raw = raw.Substring(1, raw.Length - 2);
            }
            return System.Text.RegularExpressions.Regex.Unescape(raw);
        }

        /// <summary>
        /// Returns the text before the first '|', or the whole string when there is none.
        /// </summary>
        public static string ActionOf(string state)
        {
            // Null or empty state gives '', which matches no known action.
            if (string.IsNullOrEmpty(state))
            {
                return "";
            }
            // Only the first separator matters: 'err|-1|-1|msg' gives 'err'.
            var i = state.IndexOf('|');
            // 'bridged|40|40' gives 'bridged', and 'dup' gives 'dup'.
            return i < 0 ? state : state.Substring(0, i);
        }

        // 取第三段数字：bridged|a|123 → 123；字段不足或非数字 → -1
        public static int PersistLenOf(string state)
        {
            // Null or empty state yields -1, the same value as a failed read.
            if (string.IsNullOrEmpty(state))
            {
                return -1;
            }
            // A message containing '|' adds extra parts, but the third field stays in place.
            var parts = state.Split('|');
            // Two-field states such as 'logged|57' from CardAuthStateScript yield -1, while
            // 'anonymous|0|0' yields 0.
            if (parts.Length < 3)
            {
                return -1;
            }
            int n;
            // Surrounding spaces are trimmed before parsing. The error form 'err|-1|-1|msg' parses
            // to -1, the same value as an unparsable field.
            return int.TryParse(parts[2].Trim(), out n) ? n : -1;
        }

    }
}
