/*
 * Builds an administrator dashboard window entirely in code and drives it from repeated process
 * scans. Each Scan call gets a snapshot from the engine, moves the old one into previous, and
 * refills the bound collections. It then pushes the new snapshot to the gauges, tray, OSD and pet
 * windows. Pages are rebuilt from scratch on every navigation into one content grid, so each page
 * reads the shared fields as they are at that moment. Process actions pass a confirmation step and
 * are followed by reloading the action history and running a fresh scan.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using ProcessForgeUltimate.Controls;
namespace ProcessForgeUltimate;
public sealed class MainWindow:Window{
    readonly ProcessEngine engine=new();
    ForgeSettings settings=SettingsStore.Load();
    /// <summary>
    /// Both snapshots start empty, so the first scan counts every process as new. After that,
    /// previous always holds the result of the scan before the current one.
    /// </summary>
    ProcessSnapshot snap=new(), previous=new();
    readonly ObservableCollection<ProcessRow> processes=new();
    readonly ObservableCollection<ConnectionRow> connections=new();
    readonly ObservableCollection<ModuleRow> modules=new();
    readonly ObservableCollection<ProcessEvent> events=new();
    readonly ObservableCollection<string> logs=new();
    /// <summary>
    /// Filled only while the dashboard is built and cleared on each rebuild, so gauge updates fall
    /// through harmlessly while other pages are shown.
    /// </summary>
    readonly Dictionary<string,RadialGauge> gauges=new();
    readonly Dictionary<string,Button> navButtons=new();
    /// <summary>
    /// content is the single host for whichever page is showing. title, subtitle, clock and status
    /// persist across pages and are rewritten in place.
    /// </summary>
    readonly Grid content=new(); readonly TextBlock title=new(),subtitle=new(),clock=new(),status=new();
    /// <summary>
    /// processGrid stays null until the explorer page is first built, which is why callers reach it
    /// with ?. even though it is declared non-null.
    /// </summary>
    DataGrid processGrid=null!,moduleGrid=null!; TrayIconService? tray; ForgeOsdWindow? osd; ResourcePetWindow? pet;
    readonly DispatcherTimer timer=new();
    /// <summary>
    /// scanning stops a timer tick and a button click from running overlapping scans. allowExit
    /// lets the tray's exit command get past close-to-tray.
    /// </summary>
    bool allowExit,scanning;
    public MainWindow(){
        Title="ProcessForge Ultimate"; Width=1510;Height=930;MinWidth=1120;MinHeight=720;WindowStartupLocation=WindowStartupLocation.CenterScreen;
        Background=B("#080B12");Foreground=B("#F4F7FB");
        engine.Log+=Log;
        foreach(var item in SettingsStore.LoadEvents()) events.Add(item);
        // BuildShell must run before ShowPage, because ShowPage writes to title, subtitle and
        // content, which the shell places in the visual tree.
        BuildShell();CreateTray();ShowPage("Command Center");
        // The first scan waits for Loaded, so the window appears with "Awaiting scan" gauges
        // before any data arrives.
        Loaded+=async (_,_)=>await Scan(true);
        // The stored interval is clamped here: for example, a stored 0 becomes 1 second and a
        // stored 300 becomes 60.
        timer.Interval=TimeSpan.FromSeconds(Math.Clamp(settings.RefreshSeconds,1,60));
        timer.Tick+=async(_,_)=>await Scan(false);if(settings.Monitor)timer.Start();
        Closing+=CloseApp;
        if(settings.OsdEnabled)ShowOsd();
        if(settings.PetEnabled)ShowPet();
    }
    void BuildShell(){
        var root=new Grid{Background=B("#080B12")};root.ColumnDefinitions.Add(new(){Width=new GridLength(252)});root.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});Content=root;
        var side=new Grid{Background=B("#0A0F19")};side.RowDefinitions.Add(new(){Height=GridLength.Auto});side.RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star)});side.RowDefinitions.Add(new(){Height=GridLength.Auto});Grid.SetColumn(side,0);root.Children.Add(side);
        var brand=new StackPanel{Margin=new Thickness(20,24,16,18)};
        var brandLine1=T("PROCESSFORGE",23,FontWeights.Bold,"#F4F7FB");
        brandLine1.TextWrapping=TextWrapping.NoWrap;
        brandLine1.Margin=new Thickness(0,0,0,5);
        var brandLine2=T("U L T I M A T E",10,FontWeights.SemiBold,"#2DE2E6");
        brandLine2.Margin=new Thickness(0);
        brand.Children.Add(brandLine1);
        brand.Children.Add(brandLine2);
        side.Children.Add(brand);
		// These names are both the navButtons keys and the strings matched in ShowPage's switch,
		// so a renamed entry falls through to the Settings page.
		var nav=new StackPanel{Margin=new Thickness(0,8,0,8)}; Grid.SetRow(nav,1);string[] pages=["Command Center","Process Explorer","Network Ownership","Inspector","Snapshots","Action History","Settings"];foreach(var pageName in pages){var button=Btn(pageName,()=>ShowPage(pageName),false);button.Style=(Style)FindResource("NavButtonStyle");navButtons[pageName]=button;nav.Children.Add(button);}  side.Children.Add(nav);
        // Elevation only changes the wording and colour of the access badge here. Nothing else in
        // this window branches on it.
        var isAdmin=Environment.IsPrivilegedProcess;
        var accessPanel=new StackPanel();
        var accessTitle=T(isAdmin?"ADMINISTRATOR":"STANDARD USER",10,FontWeights.Bold,isAdmin?"#66F2B5":"#FFB454");
        accessTitle.Margin=new Thickness(0);
        var accessDetail=T(isAdmin?"Protected controls available":"Elevate for protected data",10,FontWeights.Normal,"#8E9CB2");
        accessDetail.Margin=new Thickness(0,4,0,0);
        accessPanel.Children.Add(accessTitle);
        accessPanel.Children.Add(accessDetail);
        var access=new Border{Background=B("#111927"),BorderBrush=B("#263247"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(10),Padding=new Thickness(12),Margin=new Thickness(12,8,12,18),Child=accessPanel};
        Grid.SetRow(access,2); side.Children.Add(access);
        var main=new Grid{Background=B("#080B12")};
        main.RowDefinitions.Add(new(){Height=new GridLength(82)});
        main.RowDefinitions.Add(new(){Height=new GridLength(1,GridUnitType.Star)});
        main.RowDefinitions.Add(new(){Height=new GridLength(38)});
        Grid.SetColumn(main,1);
        root.Children.Add(main);
        var top=new Grid{Margin=new Thickness(22,10,22,10),Background=B("#080B12")};
        top.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});
        top.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        var headingPanel=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
        title.FontSize=24;
        title.FontWeight=FontWeights.Bold;
        title.Foreground=B("#F4F7FB");
        subtitle.Foreground=B("#9FB8D8");
        headingPanel.Children.Add(title);
        headingPanel.Children.Add(subtitle);
        top.Children.Add(headingPanel);
        var actions=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
        clock.FontSize=17;
        clock.Foreground=B("#F4F7FB");
        clock.Margin=new Thickness(12);
        actions.Children.Add(clock);
        actions.Children.Add(Btn("REFRESH",async()=>await Scan(true)));
        Grid.SetColumn(actions,1);
        top.Children.Add(actions);
        main.Children.Add(top);
        content.Background=B("#080B12");
        var page=new ScrollViewer{Content=content,Background=B("#080B12"),Foreground=B("#344158"),VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
        Grid.SetRow(page,1);
        main.Children.Add(page);
        var statusBorder=new Border{Background=B("#0B111C"),BorderBrush=B("#263247"),BorderThickness=new Thickness(1,1,0,0),Padding=new Thickness(16,8,16,8),Child=status};
        status.Foreground=B("#9FB8D8");
        Grid.SetRow(statusBorder,2);
        main.Children.Add(statusBorder);
    }
    /// <summary>
    /// Every nav button is repainted on each call, so exactly the matching one is highlighted. The
    /// 8-digit colour string is fully transparent.
    /// </summary>
    void ShowPage(string p){foreach(var item in navButtons){bool selected=item.Key==p;item.Value.Background=B(selected?"#1D324A":"#00000000");item.Value.Foreground=B(selected?"#FFFFFF":"#AFC0D8");}
        // Old page elements are discarded. Controls such as filters, text boxes and combo
        // selections do not survive leaving a page.
        title.Text=p.ToUpperInvariant();content.Children.Clear();content.Margin=new(22,18,22,28);
        UIElement page=p switch{"Command Center"=>Dashboard(),"Process Explorer"=>Explorer(),"Network Ownership"=>Network(),"Inspector"=>Inspector(),"Snapshots"=>Snapshots(),"Action History"=>History(),_=>Settings()};
        content.Children.Add(page);
    }
    UIElement Dashboard(){subtitle.Text="Live process, memory, I/O and connection control from measured Windows state";
        // gauges is cleared before the new RadialGauges are registered, so it never points at
        // controls from an earlier dashboard instance.
        var root=new StackPanel();var grid=new UniformGrid{Columns=4};gauges.Clear();
        foreach(var name in new[]{"PROCESSES","CPU","MEMORY","THREADS","HANDLES","CONNECTIONS","RESPONDING","PROTECTED","TOP CPU","TOP MEMORY","NEW","EXITED"}){var g=new RadialGauge{Width=235,Height=184,Label=name,ValueText="—",Detail="Awaiting scan",Accent=B("#2DE2E6")};gauges[name]=g;grid.Children.Add(new Border{Style=(Style)FindResource("CardStyle"),Margin=new(5),Child=g,Padding=new(2)});}
        // UpdateGauges runs straight away so a rebuilt dashboard shows the last scan's values
        // instead of placeholders.
        root.Children.Add(grid);root.Children.Add(Card("QUICK CONTROL",new WrapPanel{Children={Btn("PROCESS EXPLORER",()=>ShowPage("Process Explorer")),Btn("NETWORK OWNERSHIP",()=>ShowPage("Network Ownership")),Btn("INSPECT SELECTED",()=>ShowPage("Inspector")),Btn("EXPORT SNAPSHOT",Export,false)}}));UpdateGauges();return root;
    }
    UIElement Explorer(){subtitle.Text="Adaptive process tree evidence with guarded actions";var root=new StackPanel();var search=new TextBox{MinWidth=340};
        // APPLY installs a predicate that checks the search text against the Name, PID, Path and
        // CommandLine values joined into one string, ignoring case. CLEAR leaves that predicate in
        // place, but with empty text it accepts every row, so refreshing shows all rows again.
        root.Children.Add(Card("FILTER",new WrapPanel{Children={L("Name, PID, path or command"),search,Btn("APPLY",()=>{processGrid.Items.Filter=o=>{var r=(ProcessRow)o;return string.IsNullOrWhiteSpace(search.Text)||(r.Name+r.Pid+r.Path+r.CommandLine).Contains(search.Text,StringComparison.OrdinalIgnoreCase);};},false),Btn("CLEAR",()=>{search.Clear();processGrid?.Items.Refresh();},false)}}));
        processGrid=GridFor(processes);processGrid.Columns.Add(C("PID","Pid",70));processGrid.Columns.Add(C("Parent","ParentPid",70));processGrid.Columns.Add(C("Process","Name",180));processGrid.Columns.Add(C("CPU","CpuText",75));processGrid.Columns.Add(C("Memory","MemoryText",100));processGrid.Columns.Add(C("Threads","Threads",70));processGrid.Columns.Add(C("Handles","Handles",75));processGrid.Columns.Add(C("Connections","Connections",85));processGrid.Columns.Add(C("State","State",120));processGrid.Columns.Add(C("Protected","Protected",75));processGrid.Columns.Add(C("Path","Path",430));
        root.Children.Add(Card("LIVE PROCESSES",processGrid,510));
        // PREVIEW ACTION only reports the selection and its protected flag, and calls nothing on
        // the engine. Only GRACEFUL CLOSE uses the primary button style.
        root.Children.Add(Card("GUARDED CONTROL",new WrapPanel{Children={Btn("PREVIEW ACTION",()=>{var r=processGrid?.SelectedItem as ProcessRow;if(r!=null)SetStatus($"Dry-run preview: selected {r.Name} PID {r.Pid} • protected={r.Protected}. No process state changed.");else SetStatus("Select a process to preview.",true);},false),Btn("GRACEFUL CLOSE",async()=>await Act("close")),Btn("TERMINATE",async()=>await Act("kill"),false),Btn("KILL TREE",async()=>await Act("tree"),false),Btn("SUSPEND",async()=>await Act("suspend"),false),Btn("RESUME",async()=>await Act("resume"),false),Btn("INSPECT",()=>ShowPage("Inspector"),false)}}));return root;
    }
    UIElement Network(){subtitle.Text="Active TCP/UDP endpoints mapped to owning process IDs";var g=GridFor(connections);g.Columns.Add(C("Protocol","Protocol",80));g.Columns.Add(C("Local","Local",260));g.Columns.Add(C("Remote","Remote",260));g.Columns.Add(C("State","State",110));g.Columns.Add(C("PID","Pid",80));g.Columns.Add(C("Process","Process",220));return Card("CONNECTION OWNERSHIP",g,680);}
    /// <summary>
    /// The PID box is pre-filled from the selection in the last-built explorer grid, which still
    /// exists after leaving that page. moduleGrid is replaced on each visit.
    /// </summary>
    UIElement Inspector(){subtitle.Text="Executable evidence, modules, priority and per-core affinity";var root=new StackPanel();var pid=new TextBox{Text=(processGrid?.SelectedItem as ProcessRow)?.Pid.ToString()??"",Width=100};var evidence=T("Choose a PID and inspect.",14);moduleGrid=GridFor(modules);moduleGrid.Columns.Add(C("Module","Name",220));moduleGrid.Columns.Add(C("Version","Version",180));moduleGrid.Columns.Add(C("Path","Path",650));
        var priority=new ComboBox{ItemsSource=Enum.GetNames<ProcessPriorityClass>(),SelectedItem="Normal",Width=160};var affinity=new TextBox{Text="1",Width=110};
        // The affinity text is parsed as hexadecimal: "1" gives mask 1 (core 0 only), and "F"
        // gives 15 (cores 0 to 3). Input that isn't a number, in the PID box or the mask box, does
        // nothing at all, with no status message.
        root.Children.Add(Card("TARGET",new WrapPanel{Children={L("PID"),pid,Btn("INSPECT",()=>{if(int.TryParse(pid.Text,out var id))try{var e=engine.Evidence(id);evidence.Text=$"{e.Name} ({e.Pid})\n{e.Path}\nPublisher: {e.Publisher}\nSignature: {e.Signature}\nSHA-256: {e.Sha256}\nCommand: {e.CommandLine}";Fill(modules,engine.Modules(id));}catch(Exception ex){SetStatus(ex.Message,true);}}),L("Priority"),priority,Btn("SET",()=>{if(int.TryParse(pid.Text,out var id)){var r=engine.Priority(id,priority.Text!);SetStatus(r.message,!r.ok);}}),L("Affinity mask"),affinity,Btn("APPLY",()=>{if(int.TryParse(pid.Text,out var id)&&long.TryParse(affinity.Text,System.Globalization.NumberStyles.HexNumber,null,out var mask)){var r=engine.Affinity(id,mask);SetStatus(r.message,!r.ok);}})}}));
        root.Children.Add(Card("SIGNED EXECUTABLE EVIDENCE",evidence));root.Children.Add(Card("LOADED MODULES",moduleGrid,420));return root;
    }
    /// <summary>
    /// The counts come from the two snapshots. The list of new processes comes from the processes
    /// collection, which the last scan filled from snap.
    /// </summary>
    UIElement Snapshots(){subtitle.Text="Compare current and previous measured process sets";var oldIds=previous.Processes.Select(x=>x.Pid).ToHashSet();var ids=snap.Processes.Select(x=>x.Pid).ToHashSet();
        // Example: if previous held PIDs {4, 100, 200} and the current scan holds {4, 200, 300},
        // the grid lists only PID 300. The headline shows New 1 and Exited 1.
        var newGrid=GridFor(processes.Where(x=>!oldIds.Contains(x.Pid)).ToList());newGrid.Columns.Add(C("PID","Pid",80));newGrid.Columns.Add(C("New process","Name",220));newGrid.Columns.Add(C("Path","Path",520));
        var root=new StackPanel();root.Children.Add(Card("COMPARISON",T($"Previous: {previous.Processes.Count} • Current: {snap.Processes.Count} • New: {ids.Except(oldIds).Count()} • Exited: {oldIds.Except(ids).Count()}",20,FontWeights.Bold,"#2DE2E6")));root.Children.Add(Card("NEW SINCE PREVIOUS REFRESH",newGrid,500));return root;
    }
    UIElement History(){subtitle.Text="Auditable process-control outcomes";var g=GridFor(events);g.Columns.Add(C("Time","At",170));g.Columns.Add(C("Action","Action",130));g.Columns.Add(C("PID","Pid",75));g.Columns.Add(C("Process","Process",180));g.Columns.Add(C("Result","Result",100));g.Columns.Add(C("Detail","Detail",500));return Card("ACTION HISTORY",g,680);}
    UIElement Settings(){subtitle.Text="Refresh, startup, OSD, tray and Resource Pet";var root=new StackPanel();var start=Check("Start quietly with Windows",settings.StartWithWindows);var admin=Check("Always start dashboard as Administrator",settings.AlwaysAdmin);var close=Check("Close to notification area",settings.CloseToTray);var monitor=Check("Refresh process state automatically",settings.Monitor);
        var osdC=Check("Enable ProcessForge OSD",settings.OsdEnabled);var petC=Check("Enable Resource Pet",settings.PetEnabled);
        // The label tracks the slider live, but settings.RefreshSeconds changes only on save. The
        // cast truncates, so 7.8 shows as 7.
        var sec=new Slider{Minimum=1,Maximum=60,Value=settings.RefreshSeconds};var label=L($"Refresh: {settings.RefreshSeconds} seconds"); sec.ValueChanged+=(_,_)=>label.Text=$"Refresh: {(int)sec.Value} seconds";
        var chars=new ComboBox{ItemsSource=new[]{"Robot","Nova","Skye","Atlas","Teddy","Cyberfox","Thread Spider"},SelectedItem=settings.PetCharacter,Width=170};
        // TEST PET writes the chosen character into settings in memory and shows the pet, but
        // persists nothing until SAVE SETTINGS.
        root.Children.Add(Card("SYSTEM",new StackPanel{Children={start,admin,close,monitor,label,sec}}));root.Children.Add(Card("DISPLAY",new StackPanel{Children={osdC,petC,new WrapPanel{Children={L("Character"),chars,Btn("TEST PET",()=>{settings.PetCharacter=chars.Text!;ShowPet();})}}}}));
        // All checkbox and slider values are copied back only here. SetStartup receives the same
        // StartWithWindows value that was just saved.
        root.Children.Add(Btn("SAVE SETTINGS",()=>{settings.StartWithWindows=start.IsChecked==true;settings.AlwaysAdmin=admin.IsChecked==true;settings.CloseToTray=close.IsChecked==true;settings.Monitor=monitor.IsChecked==true;settings.OsdEnabled=osdC.IsChecked==true;settings.PetEnabled=petC.IsChecked==true;settings.PetCharacter=chars.Text!;settings.RefreshSeconds=(int)sec.Value;SettingsStore.Save(settings);SettingsStore.SetStartup(settings.StartWithWindows);
            // Restarting the timer makes the new interval apply. Turning monitoring off stops
            // automatic scans but leaves REFRESH working.
            timer.Interval=TimeSpan.FromSeconds(settings.RefreshSeconds);if(settings.Monitor)timer.Start();else timer.Stop();
            // The OSD and pet fields are set back to null after closing, so the next ShowOsd or
            // ShowPet builds a fresh window.
            if(settings.OsdEnabled)ShowOsd();else {osd?.Close();osd=null;} if(settings.PetEnabled)ShowPet();else {pet?.Close();pet=null;} SetStatus("Settings saved.");}));
        root.Children.Add(Card("ACTIVITY",new ListBox{ItemsSource=logs,Height=250}));return root;
    }
    /// <summary>
    /// previous is assigned before snap is replaced, so the comparisons always span exactly one
    /// scan. The finally clears scanning even if the engine throws, so later scans are not blocked
    /// forever. A status message is flagged as an error when the snapshot carries a non-empty
    /// Error.
    /// </summary>
    async Task Scan(bool show=true){if(scanning)return;scanning=true;if(show)SetStatus("Scanning live processes…");try{previous=snap;snap=await engine.ScanAsync();Fill(processes,snap.Processes);Fill(connections,snap.Connections);clock.Text=DateTime.Now.ToString("HH:mm:ss");UpdateGauges();tray?.Update(snap);osd?.Update(snap);pet?.Update(snap);if(show)SetStatus($"Scan complete • {processes.Count} processes • {connections.Count} connections",!string.IsNullOrWhiteSpace(snap.Error));}finally{scanning=false;}}
    /// <summary>
    /// Only "close" skips the Yes/No prompt. Every other action needs an explicit Yes, and any
    /// other answer returns without calling the engine.
    /// </summary>
    async Task Act(string action){var row=processGrid?.SelectedItem as ProcessRow;if(row==null){SetStatus("Select a process.",true);return;}if(action!="close"&&MessageBox.Show($"{action.ToUpperInvariant()} {row.Name} ({row.Pid})?\n\nProtected processes are blocked, but terminating applications can lose unsaved data.","ProcessForge guarded action",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
        // Any action string not listed falls to Suspend with true, which is the path RESUME uses.
        // Events are reloaded from the store instead of being appended here, so the history grid
        // matches what was recorded.
        var result=action switch{"close"=>await engine.Close(row.Pid),"kill"=>await engine.Kill(row.Pid,false),"tree"=>await engine.Kill(row.Pid,true),"suspend"=>await engine.Suspend(row.Pid,false),_=>await engine.Suspend(row.Pid,true)};SetStatus(result.message,!result.ok);Fill(events,SettingsStore.LoadEvents());await Scan(true);}
    /// <summary>
    /// The early return covers the case where the dashboard was never built. top and memTop are
    /// null when there are no processes, and the gauge calls below substitute "—" and 0.
    /// </summary>
    void UpdateGauges(){if(gauges.Count==0)return;var top=processes.OrderByDescending(x=>x.CpuPercent).FirstOrDefault();var memTop=processes.OrderByDescending(x=>x.WorkingSet).FirstOrDefault();
        var oldIds=previous.Processes.Select(x=>x.Pid).ToHashSet();var ids=processes.Select(x=>x.Pid).ToHashSet();
        // Gauge percentages use fixed scales capped at 100: 200 processes give 50, 2,500 threads
        // give 50, 50,000 handles give 50, 10 connections give 2, 20 protected processes give 100
        // and 3 new processes give 30. The zero-total checks keep the memory gauges at 0 rather
        // than dividing by zero.
        G("PROCESSES",processes.Count,Math.Min(100,processes.Count/4.0),"Live");G("CPU",$"{snap.TotalCpu:0}%",snap.TotalCpu,"Measured delta");double memPct=snap.TotalMemory==0?0:snap.UsedMemory*100.0/snap.TotalMemory;G("MEMORY",$"{memPct:0}%",memPct,Format.Bytes(snap.UsedMemory));G("THREADS",processes.Sum(x=>x.Threads),Math.Min(100,processes.Sum(x=>x.Threads)/50.0),"Live total");G("HANDLES",processes.Sum(x=>x.Handles),Math.Min(100,processes.Sum(x=>x.Handles)/1000.0),"Live total");G("CONNECTIONS",connections.Count,Math.Min(100,connections.Count/5.0),"Owned endpoints");G("RESPONDING",snap.Responding,processes.Count==0?0:snap.Responding*100.0/processes.Count,"GUI state");G("PROTECTED",processes.Count(x=>x.Protected),Math.Min(100,processes.Count(x=>x.Protected)*5),"Action blocks");G("TOP CPU",top?.Name??"—",top?.CpuPercent??0,top?.CpuText??"");G("TOP MEMORY",memTop?.Name??"—",snap.TotalMemory==0?0:(memTop?.WorkingSet??0)*100.0/snap.TotalMemory,memTop?.MemoryText??"");G("NEW",ids.Except(oldIds).Count(),Math.Min(100,ids.Except(oldIds).Count()*10),"Since refresh");G("EXITED",oldIds.Except(ids).Count(),Math.Min(100,oldIds.Except(ids).Count()*10),"Since refresh");}
    /// <summary>
    /// The int overload only formats the number. An unknown gauge name is ignored through
    /// TryGetValue instead of throwing.
    /// </summary>
    void G(string n,int v,double p,string d)=>G(n,v.ToString(),p,d);void G(string n,string v,double p,string d){if(gauges.TryGetValue(n,out var g)){g.Value=p;g.ValueText=v;g.Detail=d;}}
    /// <summary>
    /// The current snapshot is written as indented JSON only when the dialog returns true.
    /// Cancelling writes nothing.
    /// </summary>
    void Export(){var d=new Microsoft.Win32.SaveFileDialog{FileName="ProcessForge-snapshot.json",Filter="JSON|*.json"};if(d.ShowDialog()==true)File.WriteAllText(d.FileName,JsonSerializer.Serialize(snap,new JsonSerializerOptions{WriteIndented=true}));}
    /// <summary>
    /// Each window-touching callback goes through Dispatcher.Invoke, so it runs on the UI thread.
    /// The exit callback sets allowExit first so CloseApp does not turn the close into a hide.
    /// </summary>
    void CreateTray()=>tray=new(()=>Dispatcher.Invoke(Open),()=>Dispatcher.Invoke(async()=>await Scan()),()=>Dispatcher.Invoke(()=>ShowPage("Process Explorer")),()=>Dispatcher.Invoke(TogglePet),()=>pet?.IsVisible??false,()=>Dispatcher.Invoke(()=>{allowExit=true;Close();}));
    void Open(){Show();WindowState=WindowState.Normal;Activate();}
    /// <summary>
    /// A new OSD window is created when there is none or the current one is not loaded. The window
    /// gets the latest snapshot before it is shown, so it never starts blank.
    /// </summary>
    void ShowOsd(){if(osd==null||!osd.IsLoaded)osd=new ForgeOsdWindow();osd.Update(snap);osd.Show();}
    /// <summary>
    /// The character is applied on every call, so TEST PET can restyle an already visible pet.
    /// </summary>
    void ShowPet(){if(pet==null||!pet.IsLoaded)pet=new ResourcePetWindow();pet.SetCharacter(settings.PetCharacter);pet.Update(snap);pet.Show();}
    void TogglePet(){if(pet?.IsVisible??false)pet.Hide();else ShowPet();}
    /// <summary>
    /// With close-to-tray on, closing only hides the window and cancels the close. A real exit
    /// stops the timer, disposes the tray, closes the companion windows and shuts down the
    /// application.
    /// </summary>
    void CloseApp(object? s,System.ComponentModel.CancelEventArgs e){if(!allowExit&&settings.CloseToTray){e.Cancel=true;Hide();return;}timer.Stop();tray?.Dispose();osd?.Close();pet?.Close();Application.Current.Shutdown();}
    /// <summary>
    /// Marshalled to the UI thread because the engine raises Log itself. The newest entry goes
    /// first, and the list is trimmed to 400 items.
    /// </summary>
    void Log(string x)=>Dispatcher.Invoke(()=>{logs.Insert(0,x);while(logs.Count>400)logs.RemoveAt(logs.Count-1);});
    /// <summary>
    /// Every status message is also copied into the activity log with a time stamp. The error flag
    /// changes only its colour.
    /// </summary>
    void SetStatus(string x,bool error=false){status.Text=x;status.Foreground=B(error?"#FF7C8B":"#9FB8D8");Log($"{DateTime.Now:HH:mm:ss}  {x}");}
    /// <summary>
    /// The collection is cleared and refilled instead of replaced, so grids already bound to it
    /// keep their binding.
    /// </summary>
    static void Fill<T>(ObservableCollection<T> c,IEnumerable<T> x){c.Clear();foreach(var v in x)c.Add(v);}
    static Border Card(string name,UIElement child,double? h=null){var panel=new StackPanel();var label=L(name);label.Foreground=B("#2DE2E6");label.FontWeight=FontWeights.SemiBold;label.Margin=new(0,0,0,10);panel.Children.Add(label);panel.Children.Add(child);var card=new Border{Style=(Style)Application.Current.FindResource("CardStyle"),Margin=new(0,0,0,12),Child=panel};if(h!=null)card.Height=h.Value;return card;}
    static TextBlock T(string s,double z=14,FontWeight? w=null,string c="#F4F7FB")=>new(){Text=s,FontSize=z,FontWeight=w??FontWeights.Normal,Foreground=B(c),TextWrapping=TextWrapping.Wrap,Margin=new(7)};
    static TextBlock L(string s)=>new(){Text=s,Foreground=B("#AFC0D8"),Margin=new(7),VerticalAlignment=VerticalAlignment.Center};
    static Button Btn(string s,Action a,bool primary=true){var b=new Button{Content=s,Style=(Style)Application.Current.FindResource(primary?"PrimaryButtonStyle":"SecondaryButtonStyle")};b.Click+=(_,_)=>a();return b;}
    /// <summary>
    /// The button is disabled while the task runs, so double clicks cannot start the same action
    /// twice. finally re-enables it even when the task throws.
    /// </summary>
    static Button Btn(string s,Func<Task> a,bool primary=true){var b=new Button{Content=s,Style=(Style)Application.Current.FindResource(primary?"PrimaryButtonStyle":"SecondaryButtonStyle")};b.Click+=async(_,_)=>{b.IsEnabled=false;try{await a();}finally{b.IsEnabled=true;}};return b;}
    static CheckBox Check(string s,bool v)=>new(){Content=s,IsChecked=v};static System.Windows.Media.SolidColorBrush B(string h)=>new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(h));
    /// <summary>
    /// Grids are read-only with single selection, which Act and the Inspector rely on when they
    /// read SelectedItem as one row.
    /// </summary>
    static DataGrid GridFor(System.Collections.IEnumerable s)=>new(){ItemsSource=s,AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,SelectionMode=DataGridSelectionMode.Single,MinHeight=180};
    /// <summary>
    /// The binding path is a property name on the row type. A misspelt path shows an empty column
    /// rather than failing.
    /// </summary>
    static DataGridTextColumn C(string h,string p,double w)=>new(){Header=h,Binding=new Binding(p),Width=w};
}
