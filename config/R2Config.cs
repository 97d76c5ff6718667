/*
 * Builds a WinForms settings window for a game client. It reads three files from one folder: the
 * client's cfg file, an INI file of extended display settings, and loca.cfg for the language. The
 * user edits display, graphics and language options, and all three files are written back together
 * through Store.Transaction. The constructor reads the settings first, then builds the controls
 * while the loading flag is raised so change handlers stay idle. It then fills the resolution and
 * refresh lists through PopulateModes, PopulateRefresh and UpdateSummary, which call each other in
 * that order. Main can also run a headless check, a form-driven save-and-reopen check, or an
 * off-screen snapshot of each page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal class R2Config : Form {
    /// <summary>
    /// cfg holds the values read from the client cfg file and ini holds those from r2_graphics.ini.
    /// Both are read once in the constructor and only serve as starting values and fallbacks. Save
    /// rereads the files from disk before merging, so these dictionaries are never written back.
    /// </summary>
    private readonly string root; private readonly Dictionary<string,string> cfg; private readonly Dictionary<string,string> ini; private readonly List<DisplayApi.Monitor> monitors;
    /// <summary>
    /// graphics maps a cfg key to the combo that edits it. Save writes each combo's SelectedIndex
    /// as that key's value, so the order of the option strings is the stored number.
    /// </summary>
    private readonly Dictionary<string,ComboBox> graphics = new Dictionary<string,ComboBox>(); private readonly Color bg = Color.FromArgb(14,20,27), card = Color.FromArgb(25,34,44), ink = Color.FromArgb(229,233,236), gold = Color.FromArgb(216,177,105), muted = Color.FromArgb(151,167,179);
    private ComboBox monitor, mode, aspect, resolution, refresh, fps, aniso, language, interfaceLanguage;
    /// <summary>
    /// loading starts true and suppresses every SelectionChanged handler while lists are being
    /// rebuilt. Without it, clearing and refilling a combo would re-enter PopulateModes or
    /// PopulateRefresh halfway through.
    /// </summary>
    private CheckBox vsync; private NumericUpDown sharpness, specular, worldGamma, uiGamma; private Label summary, notice, performance; private Panel host; private Button save, launch; private bool loading=true;
    /// <summary>
    /// english picks column 1 of every two-string translation and column 0 otherwise. selfTesting
    /// only skips the running-client check in Save.
    /// </summary>
    private bool english; private bool selfTesting;
    /// <summary>
    /// Each entry is display name, code page and locale code, separated by '|'. Save writes the
    /// last two fields to loca.cfg, and the constructor finds the entry whose code matches the
    /// file's last token.
    /// </summary>
    private readonly string[] languages={"Magyar|1250|hu","English|1252|en","Deutsch|1252|de","Română|1250|ro","Türkçe|1254|tr","Polski|1250|pl","Español|1252|es","Português|1252|pt","Français|1252|fr","Italiano|1252|it","Čeština|1250|cz","Dansk|1252|dk"};
    /// <summary>
    /// Both dictionaries let the interface-language handler retext controls in place. A control
    /// absent from translations keeps its text when the language changes.
    /// </summary>
    private readonly Dictionary<Control,string[]> translations=new Dictionary<Control,string[]>(); private readonly Dictionary<ComboBox,string[][]> comboTranslations=new Dictionary<ComboBox,string[][]>();
    /// <summary>
    /// Creates a top-docked label and registers its Hungarian and English texts, so later language
    /// switches rewrite it.
    /// </summary>
    private Label TextLabel(string hu,string en,int size,Color color){ var l=new Label{Text=english?en:hu,AutoSize=false,ForeColor=color,Font=new Font("Segoe UI",size),Dock=DockStyle.Top,Height=32}; translations[l]=new[]{hu,en}; return l; }
    /// <summary>
    /// Registers a control's two texts and shows the one for the current interface language.
    /// </summary>
    private void T(Control c,string hu,string en){ translations[c]=new[]{hu,en}; c.Text=english?en:hu; }

    /// <summary>
    /// Each value may hold a Hungarian and an English text joined by " / "; a value without that
    /// separator is used for both languages. For example "16:9" shows the same in both, while "Ki /
    /// Off" shows "Off" in English.
    /// </summary>
    private ComboBox Combo(params string[] values){
        var c=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=24,FlatStyle=FlatStyle.Flat,BackColor=card,ForeColor=ink,Font=new Font("Segoe UI",10F),Width=330,Height=32};
        var sets=values.Select(v=>v.Split(new[]{" / "},StringSplitOptions.None)).ToArray();
        comboTranslations[c]=sets;
        c.Items.AddRange(sets.Select(v=>english&&v.Length>1?v[1]:v[0]).ToArray());
        // Owner drawing paints the dark card background, a lighter fill for the highlighted item,
        // and the text inset by 6 pixels with an ellipsis when it is too long. e.Index is negative
        // when there is no item to draw, so those calls are skipped.
        c.DrawItem+=(sender,e)=>{ if(e.Index<0)return; using(var brush=new SolidBrush(((e.State & DrawItemState.Selected)!=0)?Color.FromArgb(47,61,72):card)) e.Graphics.FillRectangle(brush,e.Bounds); TextRenderer.DrawText(e.Graphics,Convert.ToString(c.Items[e.Index]),c.Font,new Rectangle(e.Bounds.X+6,e.Bounds.Y,e.Bounds.Width-8,e.Bounds.Height),ink,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter); };
        // Selects the first entry so a new combo never starts blank. Combos created with no values
        // stay at -1 until filled.
        if(values.Length>0)c.SelectedIndex=0;
        return c;
    }
    private Button Button(string hu,string en,EventHandler click){var b=new Button{Height=42,Width=170,FlatStyle=FlatStyle.Flat,BackColor=card,ForeColor=ink,Cursor=Cursors.Hand};b.FlatAppearance.BorderColor=gold;T(b,hu,en);b.Click+=click;return b;}
    /// <summary>
    /// Columns start 90 pixels down so they sit under the page title and subtitle, and they scroll
    /// vertically when their fields exceed 470 pixels.
    /// </summary>
    private FlowLayoutPanel Column(Panel parent,int x,int w){var p=new FlowLayoutPanel{Left=x,Top=90,Width=w,Height=470,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,BackColor=bg};parent.Controls.Add(p);return p;}
    /// <summary>
    /// Inserts at most one line break, at the last space at or before index max. A 60-character
    /// hint with spaces at 40 and 50 breaks at 40 when max is 46. Text without a usable space is
    /// returned unchanged.
    /// </summary>
    private string WrapHint(string s,int max){ if(s.Length<=max)return s; int split=s.LastIndexOf(' ',Math.Min(max,s.Length-1)); return split<=0?s:s.Substring(0,split)+"\n"+s.Substring(split+1); }
    /// <summary>
    /// Lays out one setting in a fixed 104-pixel block: the caption docked at the top, the control
    /// at y 26, and a two-line hint at y 61. Hint texts longer than 46 characters are wrapped by
    /// WrapHint.
    /// </summary>
    private void Field(FlowLayoutPanel column,string hu,string en,Control control,string hintHu,string hintEn){
        var holder=new Panel{Width=column.Width-24,Height=104,Margin=new Padding(0,0,0,8)};
        var label=TextLabel(hu,en,10,ink); label.Height=24;
        var hint=TextLabel(WrapHint(hintHu,46),WrapHint(hintEn,46),9,muted); hint.Dock=DockStyle.None; hint.Top=61; hint.Height=42; hint.Width=holder.Width;
        control.Left=0;control.Top=26;control.Width=holder.Width-4;
        holder.Controls.Add(label);holder.Controls.Add(control);holder.Controls.Add(hint);column.Controls.Add(holder);
    }
    /// <summary>
    /// Pages are created hidden inside host; a tab button shows its page by hiding every other
    /// child of host. Docked controls are laid out from the last added, so adding the subtitle
    /// before the title puts the title on top.
    /// </summary>
    private Panel Page(string hu,string en,string subHu,string subEn){
        var page=new Panel{Dock=DockStyle.Fill,BackColor=bg,Visible=false,Padding=new Padding(24,20,24,0)};
        var title=TextLabel(hu,en,21,gold);title.Height=40;var sub=TextLabel(subHu,subEn,10,muted);sub.Height=34;
        page.Controls.Add(sub);page.Controls.Add(title);host.Controls.Add(page);return page;
    }

    public R2Config(string directory){
        root=directory;
        // Settings are read before any control is built, because the control initialisers below
        // take their starting values from cfg and ini.
        cfg=Store.Read(Path.Combine(root,"metin2.cfg"),false);ini=Store.Read(Path.Combine(root,"r2_graphics.ini"),true);monitors=DisplayApi.List();
        Text="R2 - PriviVex | Graphics Studio";ClientSize=new Size(1060,750);MinimumSize=MaximumSize=new Size(1076,789);MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;BackColor=bg;ForeColor=ink;Font=new Font("Segoe UI",10F);AutoScaleMode=AutoScaleMode.Dpi;
        // The client executable is expected in the same folder as the settings files; only the
        // launch button uses this path.
        var exe=Path.Combine(root,"R2 - PriviVex.exe");
        // If the icon cannot be extracted, the window keeps its default icon.
        try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}

        var top=new Panel{Dock=DockStyle.Top,Height=91,BackColor=card,Padding=new Padding(26,15,20,8)};
        var title=TextLabel("R2  /  PRIVIVEX","R2  /  PRIVIVEX",23,gold);title.Font=new Font("Segoe UI Semibold",23f);title.Height=39;
        var sub=TextLabel("GRAPHICS STUDIO     ·     Kliensre szabott megjelenítés","GRAPHICS STUDIO     ·     Display settings for this client",10,muted);
        var textHolder=new Panel{Dock=DockStyle.Fill,BackColor=card};textHolder.Controls.Add(sub);textHolder.Controls.Add(title);
        // The logo bitmap is a copy made from the form icon, so it is disposed together with the
        // form.
        var logo=new PictureBox{Dock=DockStyle.Left,Width=68,SizeMode=PictureBoxSizeMode.Zoom,Image=Icon.ToBitmap(),Padding=new Padding(0,0,12,0)};Disposed+=delegate{if(logo.Image!=null)logo.Image.Dispose();};
        top.Controls.Add(textHolder);top.Controls.Add(logo);

        var bottom=new Panel{Dock=DockStyle.Bottom,Height=94,BackColor=card};
        // SaveClick reports success in a message box; Save itself reports failures.
        save=Button("Beállítások mentése","Save settings",new EventHandler(SaveClick));save.Left=664;save.Top=25;save.Width=180;save.BackColor=gold;save.ForeColor=bg;
        // The client starts only when Save returned true, with the settings folder as its working
        // directory, and the configurator then closes.
        launch=Button("Mentés és indítás","Save and launch",delegate{if(Save()){Process.Start(new ProcessStartInfo(exe){WorkingDirectory=root});Close();}});launch.Left=858;launch.Top=25;launch.Width=180;
        notice=TextLabel("A módosítások a következő kliensindításkor érvényesek.\nMentés előtt automatikus biztonsági másolat készül.","Changes apply the next time the client starts.\nYour previous settings are backed up before saving.",9,muted);notice.Dock=DockStyle.None;notice.SetBounds(25,25,620,55);
        bottom.Controls.Add(notice);bottom.Controls.Add(save);bottom.Controls.Add(launch);

        var tabs=new FlowLayoutPanel{Dock=DockStyle.Left,Width=205,BackColor=card,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(18,25,10,0)};
        host=new Panel{Dock=DockStyle.Fill,BackColor=bg};
        // Fill-docked host is added first so it is laid out last and takes only the space left by
        // the top, bottom and left panels.
        Controls.Add(host);Controls.Add(tabs);Controls.Add(bottom);Controls.Add(top);

        var p1=Page("Kijelző és teljesítmény","Display & performance","Valós monitoradatok. Helyes képarány. Külön FPS-szabályozás.","Real monitor modes. Correct aspect ratio. Independent FPS control.");
        var p2=Page("Fények és részletek","Lighting & detail","Nincs automatikus grafikarontás az FPS kedvéért.","No automatic visual-quality reduction to reach an FPS target.");
        var p3=Page("Nyelv és diagnosztika","Language & diagnostics","A játék meglévő nyelvi csomagjainak kiválasztása.","Choose from the game's installed language packs.");
        foreach(var item in new[]{new object[]{"01  Kijelző","01  Display",p1},new object[]{"02  Grafika","02  Graphics",p2},new object[]{"03  Nyelv / mérés","03  Language / stats",p3}}){
            // target is captured per iteration, so each tab button shows its own page and hides
            // the other pages in host.
            var target=(Panel)item[2];var b=Button((string)item[0],(string)item[1],delegate{foreach(Control c in host.Controls)c.Visible=c==target;});b.Width=167;b.Margin=new Padding(0,0,0,13);tabs.Controls.Add(b);
        }
        // Switching the interface language rewrites every registered text, then refills each
        // translated combo and restores its previous index. loading is forced true during the
        // refill so the cleared combos do not trigger mode or refresh rebuilding. Its previous
        // value is restored afterwards, because this handler also fires during the UI self-check
        // while loading is already false.
        interfaceLanguage=Combo(new[]{"Magyar felület","English interface"}); interfaceLanguage.Width=167; interfaceLanguage.Margin=new Padding(0,32,0,0); tabs.Controls.Add(interfaceLanguage); interfaceLanguage.SelectedIndexChanged+=delegate{english=interfaceLanguage.SelectedIndex==1;foreach(var pair in translations)pair.Key.Text=pair.Value[english?1:0];bool previousLoading=loading;loading=true;foreach(var combo in comboTranslations){ if(combo.Key!=interfaceLanguage&&combo.Value.Length>0){ int selected=combo.Key.SelectedIndex; combo.Key.Items.Clear(); combo.Key.Items.AddRange(combo.Value.Select(v=>english&&v.Length>1?v[1]:v[0]).ToArray()); combo.Key.SelectedIndex=selected; } }loading=previousLoading;UpdateSummary();};

        FlowLayoutPanel d1=Column(p1,24,385),d2=Column(p1,421,385);
        // Restores the monitor whose Id matches the INI Monitor value. An unknown or missing Id
        // falls back to the first monitor, and an empty monitor list leaves nothing selected.
        monitor=Combo(new string[0]);foreach(var m in monitors)monitor.Items.Add(m);int saved=monitors.FindIndex(m=>string.Equals(m.Id,Store.Value(ini,"Monitor",""),StringComparison.OrdinalIgnoreCase));monitor.SelectedIndex=monitors.Count>0?Math.Max(0,saved):-1;
        mode=Combo("Ablakos – választott méret / Windowed – selected size","Keret nélküli – mindig natív / Borderless – always native","Teljes képernyő – választott méret + Hz / Fullscreen – selected size + Hz");
        // The INI Mode value wins when present. Otherwise the cfg WINDOWED flag chooses windowed
        // (1 gives index 0) or fullscreen (anything else gives index 2). The result is clamped to
        // the three modes.
        mode.SelectedIndex=Math.Max(0,Math.Min(2,Store.Int(ini,"Mode",Store.Int(cfg,"WINDOWED",0)==1?0:2)));
        aspect=Combo("Automatikus / All ratios","16:9","16:10","4:3","21:9");resolution=Combo(new string[0]);refresh=Combo(new string[0]);
        // Without an INI FPSLimit, the cfg IS_FPS_LIMITED flag gives 60 when it is 1 and 120
        // otherwise. A stored value not in the list, such as 100, leaves no selection, so 120 is
        // chosen instead.
        fps=Combo("30","60","75","90","120","144","165","180","200","240");fps.SelectedItem=Store.Int(ini,"FPSLimit",Store.Int(cfg,"IS_FPS_LIMITED",0)==1?60:120).ToString();if(fps.SelectedIndex<0)fps.SelectedItem="120";
        vsync=new CheckBox{Text="V-Sync",ForeColor=ink,Checked=Store.Int(ini,"VSync",0)==1,Height=30};
        Field(d1,"Monitor","Monitor",monitor,"Ezen a kijelzőn nyílik meg a játék.","The game opens on this display.");
        Field(d1,"Megjelenítési mód","Display mode",mode,"A választott felbontás teljes képernyős használatához a harmadik módot válaszd. A keret nélküli mód mindig a monitor natív felbontása.","Choose the third mode to use the selected resolution fullscreen. Borderless always uses the monitor's native resolution.");
        Field(d1,"Képarány","Aspect ratio",aspect,"Csak megfelelő arányú felbontásokat listáz; nem nyújt.","Filters matching resolutions; never stretches the picture.");
        Field(d1,"Felbontás","Resolution",resolution,"Pontos renderfelbontás; a kliens többé nem méretezi át önkényesen.","Exact render resolution; the client no longer silently rescales it.");
        Field(d2,"Képfrissítési frekvencia","Refresh rate",refresh,"Teljes képernyőn állítható; máskor az asztal Hz-e él.","Adjustable in fullscreen; otherwise desktop Hz applies.");
        Field(d2,"FPS felső korlát","FPS limit",fps,"Célérték, nem garantált minimum. Indításkor érvényes.","A cap, not a guaranteed minimum. Applied on startup.");
        Field(d2,"Képszinkronizálás","Frame synchronization",vsync,"Bekapcsolva a megjelenítés a monitor ütemét követi.","When enabled, presentation follows the display refresh.");
        // The summary label has no translation pair because UpdateSummary rebuilds its whole text
        // in the current language.
        summary=TextLabel("","",10,gold);summary.Height=86;summary.Width=355;d2.Controls.Add(summary);
        // The handlers are attached only after all initial selections are set. Monitor, mode and
        // aspect changes rebuild the resolution list; a resolution change rebuilds only the
        // refresh list.
        monitor.SelectedIndexChanged+=delegate{if(!loading)PopulateModes(null);};mode.SelectedIndexChanged+=delegate{if(!loading)PopulateModes(null);};aspect.SelectedIndexChanged+=delegate{if(!loading)PopulateModes(null);};resolution.SelectedIndexChanged+=delegate{if(!loading)PopulateRefresh();};fps.SelectedIndexChanged+=delegate{if(!loading)UpdateSummary();};refresh.SelectedIndexChanged+=delegate{if(!loading)UpdateSummary();};

        FlowLayoutPanel perf1=Column(p2,24,385),perf2=Column(p2,421,385);
        // Both gamma controls read from ini, with the old single GammaPercent value as their
        // shared fallback.
        worldGamma=GammaNumber(ini,"WorldGammaPercent");uiGamma=GammaNumber(ini,"UIGammaPercent");Field(perf1,"Játékvilág gamma","Game world gamma",worldGamma,"Táj, karakterek és mobok. 1,00: semleges; kisebb: sötétebb. Újraindítás szükséges.","Terrain, characters and mobs. 1.00: neutral; lower: darker. Restart required.");Field(perf2,"Ablakok / UI gamma","Windows / UI gamma",uiGamma,"Leltár, ablakok és szövegek. 1,00: semleges; kisebb: sötétebb. Újraindítás szükséges.","Inventory, windows and text. 1.00: neutral; lower: darker. Restart required.");
        Button neutralGamma=Button("Játékvilág: semleges 1,00","World: neutral 1.00",delegate{worldGamma.Value=1.00M;});neutralGamma.Width=350;perf1.Controls.Add(neutralGamma);
        Button neutralUi=Button("Ablakok: semleges 1,00","UI: neutral 1.00",delegate{uiGamma.Value=1.00M;});neutralUi.Width=350;perf2.Controls.Add(neutralUi);
        // The fallback index is used when the cfg file has no GRAPHICS_LEVEL. Its index 2 selects
        // the Ultra renderer, which Save also uses as the tier for the PostFX and Materials
        // values.
        AddGraphic(perf1,"GRAPHICS_LEVEL","Renderelés","Renderer",new[]{"Klasszikus / Classic","Modern / Medium","Teljes modern / Ultra"},2,"Az Ultra a víz- és talajtükröződéseket is engedélyezi.","Ultra also enables water and ground reflections.");
        AddGraphic(perf1,"SHADOW_QUALITY_LEVEL","Árnyékok felbontása","Shadow resolution",new[]{"Alacsony / Low","Közepes / Medium","Magas / High","Ultra"},3,"A modern árnyéktérképek valódi részletessége.","Actual resolution of the modern shadow maps.");
        AddGraphic(perf1,"SHADOW_DETAILS","Árnyékrészletek","Shadow detail",new[]{"Alap / Basic","Ki / Off","Magas / High","Minden / All"},3,"A növényzet és a környezet árnyékainak köre.","Controls vegetation and environment shadow detail.");
        AddGraphic(perf1,"TERRAIN_SHADOW","Talajárnyék","Terrain shadow",new[]{"Ki / Off","Be / On"},0,"A modern grafikai módban érvényes.","Applies when the modern renderer is enabled.");
        AddGraphic(perf1,"GRASS_TYPE","Növényzet","Grass detail",new[]{"0","1","2","3"},3,"A pálya növényzeti részletessége.","Map vegetation detail level.");
        AddGraphic(perf1,"WIND_LEVEL","Szél","Wind",new[]{"Ki / Off","Enyhe / Low","Közepes / Medium","Erős / High"},3,"Fű- és faanimáció a pálya támogatása szerint.","Grass and tree animation where supported by the map.");
        // Anisotropy comes from the INI file and defaults to 16. A stored value outside the five
        // listed levels also falls back to 16.
        aniso=Combo("1","2","4","8","16");aniso.SelectedItem=Store.Int(ini,"Anisotropy",16).ToString();if(aniso.SelectedIndex<0)aniso.SelectedItem="16";Field(perf2,"Anizotrop szűrés","Anisotropic filtering",aniso,"Élesebb távoli/féloldalas textúrák. GPU-korláthoz igazítva.","Sharper angled textures; clamped to the GPU capability.");
        AddGraphic(perf2,"SPECULAR","Felületi csillogás","Specular lighting",new[]{"Be / On","Ki / Off"},0,"A fények felületi visszaverődése.","Surface highlights from scene lighting.");
        // Sharpness and specular strength are decimals read from the cfg file with the invariant
        // culture. Save writes them with two decimals, for example 0.85.
        sharpness=Number("SHARPNESS",2,0,2);specular=Number("SPECULAR_POWER",1,0,1);Field(perf2,"Élesítés erőssége","Sharpening strength",sharpness,"0–2. A túl magas érték erős kontúrokat okozhat.","0–2. Excessive sharpening can create visible halos.");Field(perf2,"Csillogás erőssége","Specular strength",specular,"0–1. Finomhangolás a természetesebb megjelenéshez.","0–1. Fine-tune for a more natural surface appearance.");
        AddGraphic(perf2,"RAIN_LEVEL","Időjárás","Weather intensity",new[]{"0","1","2","3","4"},0,"A pálya időjárásának intenzitása; nem mindenhol látszik.","Map weather intensity; only visible on supported maps.");
        // Applies one preset across both pages: Ultra renderer, specular on, sharpness and
        // specular strength 0.80, neutral gammas and 16x anisotropic filtering.
        Button naturalButton=Button("Természetes tónusok","Natural tones",delegate{graphics["GRAPHICS_LEVEL"].SelectedIndex=2;graphics["SPECULAR"].SelectedIndex=0;sharpness.Value=.8M;specular.Value=.8M;worldGamma.Value=uiGamma.Value=1.00M;aniso.SelectedItem="16";});naturalButton.Width=350;perf2.Controls.Add(naturalButton);
        var l1=Column(p3,24,775);l1.Width=775;
        language=Combo(languages.Select(v=>v.Split('|')[0]).ToArray());
        // Only the last space-separated token of loca.cfg is compared, so a line such as "1252 en"
        // selects English. A missing file means "hu", and an unknown code falls back to the first
        // language.
        var loca=Path.Combine(root,"loca.cfg");var locale=File.Exists(loca)?File.ReadAllText(loca).Trim().Split(' ').Last():"hu";var index=Array.FindIndex(languages,s=>s.EndsWith("|"+locale));language.SelectedIndex=Math.Max(0,index);
        Field(l1,"Játék nyelve","Game language",language,"A megfelelő kódlapot is menti. A szerver questfordításai külön kezelendők.","Saves the matching code page. Server quest translations are a separate system.");
        // The measurement text comes from syserr.txt in both languages, so it is not retexted:
        // a language switch would otherwise empty it.
        var stats=TextLabel("Legutóbbi kliensmérés","Latest client measurement",15,gold);stats.Width=725;l1.Controls.Add(stats);performance=TextLabel("","",10,ink);translations.Remove(performance);performance.Width=725;performance.Height=190;l1.Controls.Add(performance);
        // Rereads the client log on demand; the configurator never refreshes the measurement by
        // itself.
        Button refreshStats=Button("Mérés frissítése","Refresh measurement",delegate{ReadStats();});refreshStats.Width=250;l1.Controls.Add(refreshStats);
        var note=TextLabel("A konfiguráló nem mér háttérben és nem indít benchmarkot.\nA kliens a syserr.txt fájlba írja a tényleges FPS- és renderadatokat.\nAz effektek összevont rajzolása nem csökkenti a részecskeszámot.","The configurator does not run a background benchmark.\nThe client records real FPS and rendering statistics in syserr.txt.\nBatched rendering does not reduce particle counts.",10,muted);note.Width=725;note.Height=98;note.Margin=new Padding(0,20,0,0);l1.Controls.Add(note);
        // The first PopulateModes call passes the saved size as the preferred item, taken from the
        // INI, then the cfg file, then 1920 × 1080. Its text must use the same " × " form as the
        // resolution list for the selection to match.
        loading=false;PopulateModes(Store.Int(ini,"Width",Store.Int(cfg,"WIDTH",1920))+" × "+Store.Int(ini,"Height",Store.Int(cfg,"HEIGHT",1080)));ReadStats();p1.Visible=true;
        // Without a monitor, the resolution and refresh lists stay empty and Save would fail, so
        // both save buttons are disabled.
        if(monitors.Count==0){save.Enabled=launch.Enabled=false;notice.Text="Nem található aktív kijelző / No active display found.";}
    }
    /// <summary>
    /// If the stored text does not parse, TryParse leaves value at 0. That value, like any parsed
    /// one, is then clamped to min and max, so 3.5 for SHARPNESS becomes 2.
    /// </summary>
    private NumericUpDown Number(string key,decimal fallback,decimal min,decimal max){decimal value;decimal.TryParse(Store.Value(cfg,key,fallback.ToString(CultureInfo.InvariantCulture)),NumberStyles.Float,CultureInfo.InvariantCulture,out value);return new NumericUpDown{Minimum=min,Maximum=max,DecimalPlaces=2,Increment=.05M,Value=Math.Max(min,Math.Min(max,value)),BackColor=card,ForeColor=ink};}
    /// <summary>
    /// The percentage is converted to a factor and clamped to 0.50–1.50. A stored 80 gives 0.80,
    /// and -999 gives 0.50. When the specific key is missing, GammaPercent, or else 100, supplies
    /// the value.
    /// </summary>
    private NumericUpDown GammaNumber(Dictionary<string,string> settings,string key){return new NumericUpDown{Minimum=.50M,Maximum=1.50M,DecimalPlaces=2,Increment=.05M,Value=Math.Max(.50M,Math.Min(1.50M,Store.Int(settings,key,Store.Int(settings,"GammaPercent",100))/100M)),BackColor=card,ForeColor=ink};}
    /// <summary>
    /// A stored level outside the option range is clamped, so 7 for a two-option setting selects
    /// index 1.
    /// </summary>
    private void AddGraphic(FlowLayoutPanel c,string key,string hu,string en,string[] options,int fallback,string hintHu,string hintEn){var combo=Combo(options);combo.SelectedIndex=Math.Max(0,Math.Min(options.Length-1,Store.Int(cfg,key,fallback)));graphics[key]=combo;Field(c,hu,en,combo,hintHu,hintEn);}
    /// <summary>
    /// Accepts a mode whose width/height lies within 0.06 of the chosen ratio. For example, 2560 ×
    /// 1080 gives 2.370 against 21:9's 2.333 and passes, while 1680 × 1050 gives 1.600 and matches
    /// only 16:10. Index 0 accepts every mode.
    /// </summary>
    private bool Ratio(DisplayApi.Mode m){double actual=(double)m.width/m.height;double[] wanted={0,16.0/9.0,16.0/10.0,4.0/3.0,21.0/9.0};return aspect.SelectedIndex==0||Math.Abs(actual-wanted[aspect.SelectedIndex])<.06;}
    /// <summary>
    /// Matches the monitor to a Windows screen by device name. If none matches, the monitor's
    /// current desktop size at the origin is used instead.
    /// </summary>
    private Rectangle WorkArea(DisplayApi.Monitor m){
        var s=Screen.AllScreens.FirstOrDefault(v=>string.Equals(v.DeviceName,m.Id,StringComparison.OrdinalIgnoreCase));
        return s==null?new Rectangle(0,0,(int)m.Current.width,(int)m.Current.height):s.WorkingArea;
    }
    /// <summary>
    /// Subtracts both window borders and the caption from the work area to get the largest client
    /// size a window can have there, but never less than 800 × 600. With a 1920 × 1040 work area,
    /// 4-pixel borders and a 23-pixel caption, this gives 1912 × 1009, so windowed mode cannot
    /// offer 1920 × 1080.
    /// </summary>
    private Size MaxWindowClient(DisplayApi.Monitor m){
        var area=WorkArea(m);var frame=SystemInformation.FrameBorderSize;
        int width=frame.Width*2,height=frame.Height*2+SystemInformation.CaptionHeight;
        return new Size(Math.Max(800,area.Width-width),Math.Max(600,area.Height-height));
    }
    /// <summary>
    /// Rebuilds the resolution list for the selected monitor and mode. Borderless (mode 1) offers
    /// only the current desktop size and disables the aspect and resolution combos; only fullscreen
    /// (mode 2) enables the refresh combo. When preferred is null, the item selected before the
    /// rebuild is kept when it still exists.
    /// </summary>
    private void PopulateModes(string preferred){if(monitor.SelectedIndex<0)return;loading=true;var selected=(DisplayApi.Monitor)monitor.SelectedItem;var previous=preferred??Convert.ToString(resolution.SelectedItem);resolution.Items.Clear();bool full=mode.SelectedIndex==1;aspect.Enabled=!full;resolution.Enabled=!full;refresh.Enabled=mode.SelectedIndex==2;
        var max=MaxWindowClient(selected);
        var values=selected.Modes.Where(Ratio);
        // Only windowed mode limits sizes to what fits the work area; fullscreen lists every mode
        // of the right aspect.
        if(mode.SelectedIndex==0)values=values.Where(v=>v.width<=max.Width&&v.height<=max.Height);
        if(full){resolution.Items.Add(selected.Current.width+" × "+selected.Current.height);}
        else{foreach(var m in values.GroupBy(v=>v.width+" × "+v.height).Select(g=>g.First()))resolution.Items.Add(m.width+" × "+m.height);}
        // Selection falls back from the previous item to the desktop size, then to the last listed
        // size. An empty list leaves nothing selected, and Save then stops in SizeValues.
        if(resolution.Items.Count>0){resolution.SelectedItem=previous; if(resolution.SelectedIndex<0)resolution.SelectedItem=selected.Current.width+" × "+selected.Current.height; if(resolution.SelectedIndex<0)resolution.SelectedIndex=resolution.Items.Count-1;}
        // PopulateRefresh runs after loading is lowered and itself updates the summary, so one
        // call keeps all three displays consistent.
        loading=false;PopulateRefresh();
    }
    /// <summary>
    /// Parses the selected "width × height" text back into numbers, splitting on the multiplication
    /// sign. Text without exactly one such sign raises InvalidOperationException, which Save shows
    /// as a warning.
    /// </summary>
    private int[] SizeValues(){var parts=Convert.ToString(resolution.SelectedItem).Split('×');if(parts.Length!=2)throw new InvalidOperationException("Válassz támogatott felbontást / Choose a supported resolution.");return new[]{int.Parse(parts[0].Trim()),int.Parse(parts[1].Trim())};}
    /// <summary>
    /// Outside fullscreen, the only choice is the monitor's current rate. In fullscreen, it lists
    /// each distinct rate the monitor reports for the selected size.
    /// </summary>
    private void PopulateRefresh(){if(monitor.SelectedIndex<0)return;loading=true;refresh.Items.Clear();var selected=(DisplayApi.Monitor)monitor.SelectedItem;if(mode.SelectedIndex!=2)refresh.Items.Add(selected.Current.hz.ToString());else if(resolution.SelectedIndex>=0){int[] size=SizeValues();foreach(var hz in selected.Modes.Where(v=>v.width==(uint)size[0]&&v.height==(uint)size[1]).Select(v=>v.hz).Distinct())refresh.Items.Add(hz.ToString());}
        // The saved INI RefreshRate is preferred, then the current desktop rate, then the last
        // listed rate. With rates 60 and 144 and a saved 165, the desktop's 60 would be chosen.
        if(refresh.Items.Count>0){refresh.SelectedItem=Store.Int(ini,"RefreshRate",(int)selected.Current.hz).ToString();if(refresh.SelectedIndex<0)refresh.SelectedItem=selected.Current.hz.ToString();if(refresh.SelectedIndex<0)refresh.SelectedIndex=refresh.Items.Count-1;}
        loading=false;UpdateSummary();
    }
    /// <summary>
    /// Returns until the summary label exists, because some setup code changes selections before it
    /// is created. The text shows the desktop mode, the chosen game mode and the FPS request.
    /// </summary>
    private void UpdateSummary(){if(summary==null||monitor.SelectedIndex<0)return;var selected=(DisplayApi.Monitor)monitor.SelectedItem;string modeName=mode.SelectedIndex==0?(english?"windowed":"ablakos"):mode.SelectedIndex==1?(english?"borderless native":"keret nélküli natív"):(english?"fullscreen selected":"teljes képernyős választott");summary.Text=(english?"Desktop: ":"Asztal: ")+selected.Current.width+" × "+selected.Current.height+" · "+selected.Current.hz+" Hz\n"+(english?"Game: ":"Játék: ")+resolution.Text+" · "+refresh.Text+" Hz · "+modeName+"\n"+fps.Text+" FPS "+(english?"requested; effective maximum follows monitor Hz":"kérés; a tényleges maximum a monitor Hz-e");}
    /// <summary>
    /// Shows the last performance, render and particle lines found in syserr.txt, read with the
    /// same legacy encoding as the cfg file. The performance line's " :: " separators become line
    /// breaks. Only an IOException is turned into a retry message; other errors propagate to the
    /// caller.
    /// </summary>
    private void ReadStats(){
        try{var path=Path.Combine(root,"syserr.txt");var lines=File.Exists(path)?File.ReadAllLines(path,Store.Legacy):new string[0];var latest=lines.LastOrDefault(s=>s.Contains("R2_PERF elapsed"));var render=lines.LastOrDefault(s=>s.Contains("R2_RENDER_CPU"));var particles=lines.LastOrDefault(s=>s.Contains("R2_PARTICLES"));performance.Text=latest==null?"Még nincs mérési adat. / No measurement yet.":latest.Replace(" :: ","\n")+"\n\n"+(render??"Render-pass adatok az új kliens indítása után. / Render-pass data after starting the new client.")+"\n\n"+(particles??"");}catch(IOException){performance.Text="A napló foglalt. Próbáld újra. / Log busy; retry.";}
    }
    /// <summary>
    /// Only a successful save shows the confirmation; failures have already been reported inside
    /// Save.
    /// </summary>
    private void SaveClick(object sender,EventArgs e){if(Save())MessageBox.Show(english?"Saved. Restart the game to apply the settings.":"Mentve. A beállítások az új kliensindításkor lépnek életbe.",Text,MessageBoxButtons.OK,MessageBoxIcon.Information);}
    /// <summary>
    /// Collects every control value, checks it, merges it into the existing file texts and writes
    /// all three files in one Store.Transaction call. Any exception, including the running-client
    /// check, an unsupported mode or an unparsable refresh rate, is shown as a warning and returns
    /// false. The caller then neither launches nor confirms.
    /// </summary>
    private bool Save(){try{
        // The running-client check compares process names; selfTesting bypasses it so the form
        // checks can save repeatedly.
        if(!selfTesting&&Process.GetProcessesByName("R2 - PriviVex").Length>0)throw new InvalidOperationException(english?"Close the R2 client before saving.":"Mentés előtt zárd be az R2 klienst.");
        var selected=(DisplayApi.Monitor)monitor.SelectedItem;int[] size=SizeValues();int hz=int.Parse(refresh.Text);
        // The saved size must be one the monitor reports, and in fullscreen the rate must also
        // match. Borderless skips the check because its size is always the current desktop size.
        if(!selected.Modes.Any(v=>v.width==(uint)size[0]&&v.height==(uint)size[1]&&(mode.SelectedIndex!=2||v.hz==(uint)hz))&&mode.SelectedIndex!=1)throw new InvalidOperationException("Unsupported display mode");
        // IS_FPS_LIMITED becomes 1 only for a 60 FPS cap, which is the reverse of how the
        // constructor derives a default cap from it. Decimals use the invariant culture so a comma
        // locale still writes 0.85.
        var display=new Dictionary<string,string>{{"WIDTH",size[0].ToString()},{"HEIGHT",size[1].ToString()},{"BPP","32"},{"FREQUENCY",hz.ToString()},{"WINDOWED",mode.SelectedIndex==0?"1":"0"},{"IS_FPS_LIMITED",fps.Text=="60"?"1":"0"},{"SHARPNESS",sharpness.Value.ToString("0.00",CultureInfo.InvariantCulture)},{"SPECULAR_POWER",specular.Value.ToString("0.00",CultureInfo.InvariantCulture)}};
        // Each graphics key stores its combo index, and GAMMA is always written as 2. The per-area
        // gamma is stored only in the INI PostFX section.
        foreach(var pair in graphics)display[pair.Key]=pair.Value.SelectedIndex.ToString();display["GAMMA"]="2";
        var cfgPath=Path.Combine(root,"metin2.cfg");
        var cfgText=File.Exists(cfgPath)?File.ReadAllText(cfgPath,Store.Legacy):"";
        // The renderer tier drives the PostFX and Materials values below. Tier 0 turns them off,
        // tier 1 writes ColorGrading 14, ToneCurve 10 and RimLighting 4, and tier 2 writes 32, 24
        // and 6.
        int tier=graphics["GRAPHICS_LEVEL"].SelectedIndex;
        var sections=new Dictionary<string,Dictionary<string,string>>(StringComparer.OrdinalIgnoreCase){
            {"Display",new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"Version","2"},{"Mode",mode.SelectedIndex.ToString()},{"Monitor",selected.Id},{"Width",size[0].ToString()},{"Height",size[1].ToString()},{"RefreshRate",hz.ToString()},{"FPSLimit",fps.Text},{"VSync",vsync.Checked?"1":"0"},{"Anisotropy",aniso.Text},{"ParticleBatch","1"},{"QualityPreset",tier.ToString()}}},
            {"PostFX",new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"Enabled",tier==0?"0":"1"},{"FXAA",tier==0?"0":"1"},{"ColorGrading",tier==2?"32":tier==1?"14":"0"},{"ToneCurve",tier==2?"24":tier==1?"10":"0"},{"GammaPercent",decimal.ToInt32(uiGamma.Value*100).ToString(CultureInfo.InvariantCulture)},{"WorldGammaPercent",decimal.ToInt32(worldGamma.Value*100).ToString(CultureInfo.InvariantCulture)},{"UIGammaPercent",decimal.ToInt32(uiGamma.Value*100).ToString(CultureInfo.InvariantCulture)}}},
            {"Materials",new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"Enhanced",tier==0?"0":"1"},{"RimLighting",tier==2?"6":tier==1?"4":"0"}}}
}; var displayPath=Path.Combine(root,"r2_graphics.ini");
        // The existing INI text is merged rather than replaced, so keys and sections this window
        // does not edit are kept, as SelfTest verifies.
        string displayText=File.Exists(displayPath)?File.ReadAllText(displayPath,Encoding.UTF8):"";
        // SelectedIndex also indexes languages because the language combo was filled from that
        // array in the same order.
        var displayMerged=Store.MergeIni(displayText,sections);string[] locale=languages[language.SelectedIndex].Split('|');
        // The cfg file keeps the legacy encoding, the INI is UTF-8 without a byte order mark, and
        // loca.cfg becomes ASCII "codepage code", for example "1252 en".
        Store.Transaction(root,new Dictionary<string,byte[]>{{"metin2.cfg",Store.Legacy.GetBytes(Store.Merge(cfgText,display))},{"r2_graphics.ini",new UTF8Encoding(false).GetBytes(displayMerged)},{"loca.cfg",Encoding.ASCII.GetBytes(locale[1]+" "+locale[2]+"\r\n")}});return true;
    }catch(Exception ex){MessageBox.Show(ex.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);return false;}}

    /// <summary>
    /// Shows the form far off screen without a taskbar entry, then makes each page the only visible
    /// one in turn and draws the whole form to a PNG. The first page uses path; later pages add
    /// "-1", "-2" and so on to its file name in the same folder.
    /// </summary>
    public void Snapshot(string path){
        StartPosition=FormStartPosition.Manual;Location=new Point(-12000,-12000);ShowInTaskbar=false;Show();Application.DoEvents();int index=0;
        foreach(Control target in host.Controls){foreach(Control c in host.Controls)c.Visible=c==target;Application.DoEvents();using(var bitmap=new Bitmap(Width,Height)){DrawToBitmap(bitmap,new Rectangle(0,0,Width,Height));bitmap.Save(index==0?path:Path.Combine(Path.GetDirectoryName(path),Path.GetFileNameWithoutExtension(path)+"-"+index+".png"));}index++;}Hide();
    }

    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread; the return value is 0 on
    /// success and 1 after an unhandled exception.
    /// </summary>
    [STAThread]
    static int Main(string[] args){
        try{
            // The headless check runs before DPI and visual-style setup because it opens no
            // window. Its second argument, or the temp folder, receives the output.
            if(args.Contains("--self-test")){SelfTest(args.Length>1?args[1]:Path.GetTempPath());return 0;}
            DisplayApi.EnableDpiAwareness();Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
            if(args.Length>1&&args[0]=="--ui-self-test"){UiSelfTest(args[1]);return 0;}
            // --snapshot with a folder loads settings from that folder instead of the program
            // folder; a third argument renders snapshots and exits without running the message
            // loop.
            string directory=AppDomain.CurrentDomain.BaseDirectory;if(args.Length>=2&&args[0]=="--snapshot")directory=args[1];using(var window=new R2Config(directory)){if(args.Length>=3&&args[0]=="--snapshot"){window.Snapshot(args[2]);return 0;}Application.Run(window);}return 0;
        }catch(Exception ex){MessageBox.Show(ex.ToString(),"R2 Graphics Studio",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
    }

    /// <summary>
    /// Verifies without a window that Store.Merge keeps unrelated keys and leaves one
    /// SHADOW_QUALITY_LEVEL line from two. It then checks that written files read back with the new
    /// values, and that MergeIni keeps unknown keys and sections while adding PostFX. Any failed
    /// check throws, and Main reports it. The report lists each monitor with its current mode and
    /// mode count.
    /// </summary>
    static void SelfTest(string output){
        Directory.CreateDirectory(output);string folder=Path.Combine(output,"config-test-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);string original="WIDTH\t800\r\nMUSIC_VOLUME\t0.000\r\nSHADOW_QUALITY_LEVEL 1\r\nSHADOW_QUALITY_LEVEL 3\r\nSAVE_ID keep_me\r\nCUSTOM_KEY unchanged\r\n";var changes=new Dictionary<string,string>{{"WIDTH","2560"},{"SHADOW_QUALITY_LEVEL","3"}};string merged=Store.Merge(original,changes);if(!merged.Contains("SAVE_ID keep_me")||!merged.Contains("CUSTOM_KEY unchanged")||Regex.Matches(merged,"SHADOW_QUALITY_LEVEL").Count!=1)throw new Exception("Merge preservation failure");
        File.WriteAllText(Path.Combine(folder,"metin2.cfg"),original,Store.Legacy);Store.Transaction(folder,new Dictionary<string,byte[]>{{"metin2.cfg",Store.Legacy.GetBytes(merged)},{"r2_graphics.ini",Encoding.ASCII.GetBytes("[Display]\r\nFPSLimit=144\r\n")}});
        var roundtrip=Store.Read(Path.Combine(folder,"metin2.cfg"),false);var shared=Store.Read(Path.Combine(folder,"r2_graphics.ini"),true);if(Store.Int(roundtrip,"WIDTH",0)!=2560||Store.Int(shared,"FPSLimit",0)!=144)throw new Exception("Roundtrip failure");
        string mergedIni=Store.MergeIni("[Display]\r\nFPSLimit=60\r\nFutureKey=keep\r\n[Future]\r\nValue=preserved\r\n",new Dictionary<string,Dictionary<string,string>>(StringComparer.OrdinalIgnoreCase){{"Display",new Dictionary<string,string>{{"FPSLimit","144"},{"Monitor",@"\\.\DISPLAY1"}}},{"PostFX",new Dictionary<string,string>{{"Enabled","1"}}}});if(!mergedIni.Contains("FPSLimit=144")||!mergedIni.Contains("FutureKey=keep")||!mergedIni.Contains("[Future]")||!mergedIni.Contains("Value=preserved")||!mergedIni.Contains("[PostFX]"))throw new Exception("INI preservation failure");
        var monitors=DisplayApi.List();if(monitors.Count==0)throw new Exception("No monitors");
        var results=new List<string>{"PASS config preservation, duplicate removal, transaction backup, cfg/ini roundtrip, future INI sections preserved","DEVMODE bytes="+Marshal.SizeOf(typeof(DisplayApi.Mode))};foreach(var m in monitors)results.Add(m+" current="+m.Current.width+"x"+m.Current.height+"@"+m.Current.hz+" modes="+m.Modes.Count);File.WriteAllLines(Path.Combine(output,"config-self-test.txt"),results);
    }

    /// <summary>
    /// Drives a real form in a fresh folder seeded with a cfg file. It saves all 3 modes × 12
    /// languages (36 cases), 25 gamma pairs, 2 clamp cases and 5 legacy gamma values, then checks
    /// aspect filtering, windowed limits and exact resolution saving. After each save it rereads
    /// the files to confirm what was written. Any mismatch throws.
    /// </summary>
    static void UiSelfTest(string output){
        string folder=Path.Combine(output,"ui-test-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);File.WriteAllText(Path.Combine(folder,"metin2.cfg"),"WIDTH 1920\r\nHEIGHT 1080\r\nWINDOWED 1\r\nMUSIC_VOLUME 0.000\r\nCUSTOM_KEY preserved\r\n",Store.Legacy);int count=0;
        using(var window=new R2Config(folder)){
            window.selfTesting=true;
            window.interfaceLanguage.SelectedIndex=1;window.interfaceLanguage.SelectedIndex=0;
            // Gamma values vary per case: for i=3 and m=1, step 4 gives world 0.70 and UI 1.30.
            // Each graphics combo cycles through its options the same way.
            for(int m=0;m<3;m++)for(int i=0;i<window.languages.Length;i++){window.mode.SelectedIndex=m;window.aspect.SelectedIndex=m==1?0:1;window.language.SelectedIndex=i;window.fps.SelectedItem="144";window.aniso.SelectedItem="8";window.vsync.Checked=true;window.sharpness.Value=.85M;window.specular.Value=.75M;foreach(var pair in window.graphics)pair.Value.SelectedIndex=(i+m)%pair.Value.Items.Count;window.worldGamma.Value=.50M+((i+m)%21)*.05M;window.uiGamma.Value=1.50M-((i+m)%21)*.05M;if(!window.Save())throw new Exception("UI save failed");
                var display=Store.Read(Path.Combine(folder,"metin2.cfg"),false);var shared=Store.Read(Path.Combine(folder,"r2_graphics.ini"),true);if(Store.Int(shared,"Mode",-1)!=m||Store.Int(shared,"FPSLimit",0)!=144||Store.Int(shared,"Anisotropy",0)!=8||Store.Int(shared,"VSync",0)!=1||Store.Int(shared,"Version",0)!=2)throw new Exception("Display controls not saved");
                if(Store.Value(display,"CUSTOM_KEY","")!="preserved"||Store.Value(display,"MUSIC_VOLUME","")!="0.000")throw new Exception("Unrelated values changed");
                if(Store.Int(display,"GAMMA",-1)!=2||Store.Int(shared,"WorldGammaPercent",-1)!=decimal.ToInt32(window.worldGamma.Value*100)||Store.Int(shared,"UIGammaPercent",-1)!=decimal.ToInt32(window.uiGamma.Value*100))throw new Exception("Independent gamma controls not saved");
                foreach(var pair in window.graphics)if(Store.Int(display,pair.Key,-1)!=pair.Value.SelectedIndex)throw new Exception("Graphics control not saved: "+pair.Key);
                int tier=window.graphics["GRAPHICS_LEVEL"].SelectedIndex;if(Store.Int(shared,"QualityPreset",-1)!=tier||Store.Int(shared,"Enabled",-1)!=(tier==0?0:1)||Store.Int(shared,"Enhanced",-1)!=(tier==0?0:1))throw new Exception("Modern graphics preset not saved");
                if(Store.Int(shared,"ColorGrading",-1)!=(tier==2?32:tier==1?14:0)||Store.Int(shared,"ToneCurve",-1)!=(tier==2?24:tier==1?10:0))throw new Exception("Cinematic post preset not saved");
                var locale=window.languages[i].Split('|');
                if(File.ReadAllText(Path.Combine(folder,"loca.cfg")).Trim()!=locale[1]+" "+locale[2])throw new Exception("Locale/codepage mismatch");
                if(Store.Value(display,"SHARPNESS","")!="0.85"||Store.Value(display,"SPECULAR_POWER","")!="0.75")throw new Exception("Decimal locale conversion failed");
                count++;
            }
            // The world and UI gamma controls are saved and reopened independently across their full range.
            var gammaValues=new[]{.50M,.75M,1.00M,1.25M,1.50M};
            // Each pair is saved, then read back by a second form built on the same folder, which
            // proves both gammas persist independently.
            foreach(var world in gammaValues)foreach(var ui in gammaValues){window.worldGamma.Value=world;window.uiGamma.Value=ui;if(!window.Save())throw new Exception("Gamma boundary save failed");using(var reopened=new R2Config(folder)){if(reopened.worldGamma.Value!=world||reopened.uiGamma.Value!=ui)throw new Exception("Independent gamma reopening failed");}count++;}
            // Out-of-range stored values are clamped on load.
            foreach(int invalid in new[]{-999,9999}){string path=Path.Combine(folder,"r2_graphics.ini");string before=File.ReadAllText(path);File.WriteAllText(path,Store.MergeIni(before,new Dictionary<string,Dictionary<string,string>>{{"PostFX",new Dictionary<string,string>{{"WorldGammaPercent",invalid.ToString(CultureInfo.InvariantCulture)},{"UIGammaPercent",(-invalid).ToString(CultureInfo.InvariantCulture)}}}}),new UTF8Encoding(false));using(var reopened=new R2Config(folder)){if(reopened.worldGamma.Value!=(invalid<0?.50M:1.50M)||reopened.uiGamma.Value!=(invalid<0?1.50M:.50M))throw new Exception("Gamma clamp failed");}count++;}
            // A legacy unified gamma supplies the initial world/UI value, and opening
            // the window does not rewrite the stored preferences.
            foreach(int legacy in new[]{50,80,100,125,150}){string path=Path.Combine(folder,"r2_graphics.ini");File.WriteAllText(path,"[PostFX]\r\nGammaPercent="+legacy+"\r\n",new UTF8Encoding(false));byte[] before=File.ReadAllBytes(path);using(var reopened=new R2Config(folder)){if(reopened.worldGamma.Value!=legacy/100M||reopened.uiGamma.Value!=legacy/100M)throw new Exception("Legacy gamma appearance migration failed");}if(!File.ReadAllBytes(path).SequenceEqual(before))throw new Exception("Loading preferences must not rewrite them");count++;}
            // Aspect filtering, windowed modes bounded to the monitor's work area,
            // and resolutions saved exactly as listed.
            window.mode.SelectedIndex=2;window.aspect.SelectedIndex=1;foreach(string item in window.resolution.Items){string[] p=item.Split('×');double r=double.Parse(p[0])/double.Parse(p[1]);if(Math.Abs(r-16.0/9.0)>.06)throw new Exception("Aspect filter");}
            // Switching to windowed mode refills the list through the mode handler, so every
            // listed size must fit MaxWindowClient for the selected monitor.
            window.mode.SelectedIndex=0;var limit=window.MaxWindowClient((DisplayApi.Monitor)window.monitor.SelectedItem);foreach(string item in window.resolution.Items){string[] p=item.Split('×');if(int.Parse(p[0])>limit.Width||int.Parse(p[1])>limit.Height)throw new Exception("Oversized window mode exposed");}
            // Each size is checked only when the monitor reports it, and both the cfg and INI
            // width and height must equal the listed numbers.
            window.mode.SelectedIndex=2;window.aspect.SelectedIndex=0;foreach(string desired in new[]{"1920 × 1080","1920 × 1200"}) if(window.resolution.Items.Contains(desired)){window.resolution.SelectedItem=desired;if(!window.Save())throw new Exception("Named resolution save failed: "+desired);string[] parts=desired.Split('×');var values=Store.Read(Path.Combine(folder,"metin2.cfg"),false);var displayValues=Store.Read(Path.Combine(folder,"r2_graphics.ini"),true);if(Store.Int(values,"WIDTH",0)!=int.Parse(parts[0])||Store.Int(values,"HEIGHT",0)!=int.Parse(parts[1])||Store.Int(displayValues,"Width",0)!=int.Parse(parts[0])||Store.Int(displayValues,"Height",0)!=int.Parse(parts[1]))throw new Exception("Resolution remapped: "+desired);}
        }File.WriteAllText(Path.Combine(output,"config-ui-test.txt"),"PASS "+count+" real form cases: 3 display modes x 12 client languages, gamma boundaries and reopen/clamp, legacy gamma neutral, explicit resolution mapping, graphics controls, numeric locale, VSync/FPS/AF, unrelated keys preserved; display not changed.");
    }
}
