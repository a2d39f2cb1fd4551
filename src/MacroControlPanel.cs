/*
 * A tool window that lists three macro slots and turns the user's clicks into events for the owner
 * of playback. The slot rows sit in a panel that collapses behind a toggle button. Each row takes
 * its name, enabled state and mode from UpdateProfile, and its Старт/Стоп caption from
 * SetRunningSlot. Hold-mode slots raise SlotRequested on a left mouse down and SlotReleased when
 * the button goes up or loses capture; other modes act on Click. The public update methods move
 * themselves to the UI thread with BeginInvoke.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace TorriTec.Launcher{public sealed class MacroControlPanel:Form{readonly Panel content=new Panel();readonly Label status=new Label();readonly Button[] launch=new Button[3];readonly Label[] names=new Label[3];int running=-1;int held=-1;readonly string[] modes=new string[3];
public MacroControlPanel(){Text="Макросы DorveDor";FormBorderStyle=FormBorderStyle.FixedToolWindow;ShowInTaskbar=false;MaximizeBox=false;MinimizeBox=false;Font=new Font("Segoe UI",9);BackColor=Color.FromArgb(245,247,250);ClientSize=new Size(285,36);var toggle=new Button{Text="Макросы ▾",Dock=DockStyle.Top,Height=34};Controls.Add(content);Controls.Add(toggle);content.Dock=DockStyle.Fill;content.Visible=false;
// The height switches between 36, which shows only the toggle, and 218, which fits the three rows,
// the buttons at 116 and the status at 150.
toggle.Click+=(s,e)=>{content.Visible=!content.Visible;ClientSize=new Size(285,content.Visible?218:36);toggle.Text=content.Visible?"Макросы ▴":"Макросы ▾";};
// index copies i so each lambda keeps its own slot number. Rows are 36 pixels apart, so the label
// for slot 2 sits at 10+72=82.
for(int i=0;i<3;i++){int index=i;names[i]=new Label{Left=8,Top=10+36*i,Width=171,Height=26,AutoEllipsis=true};
launch[i]=new Button{Left=180,Top=6+36*i,Width=95,Height=29,Text="Старт",Enabled=false};
launch[i].Click+=(s,e)=>RequestClick(index);
// Capturing the mouse sends the mouse up to this button even if the pointer has left it.
launch[i].MouseDown+=(s,e)=>{if(e.Button==MouseButtons.Left&&modes[index]=="hold"){RequestPress(index);launch[index].Capture=true;}};
launch[i].MouseUp+=(s,e)=>{if(e.Button==MouseButtons.Left)ReleasePress(index);};
// Losing capture also releases the slot. A second release does nothing, because ReleasePress
// returns early once held is -1.
launch[i].MouseCaptureChanged+=(s,e)=>{if(!launch[index].Capture)ReleasePress(index);};
content.Controls.Add(names[i]);content.Controls.Add(launch[i]);}
var settings=new Button{Text="Настройки",Left=8,Top=116,Width=125,Height=28};
var stop=new Button{Text="Стоп всё · F12",Left=140,Top=116,Width=135,Height=28};
settings.Click+=(s,e)=>{if(SettingsRequested!=null)SettingsRequested();};stop.Click+=(s,e)=>{if(StopRequested!=null)StopRequested();};
status.SetBounds(8,150,265,27);status.AutoEllipsis=true;status.Text="Готово";
content.Controls.Add(settings);content.Controls.Add(stop);content.Controls.Add(status);}
public event Action<int> SlotRequested;public event Action<int> SlotReleased;public event Action StopRequested;public event Action SettingsRequested;
protected override bool ShowWithoutActivation{get{return true;}}
/// <summary>
/// Message 0x0021 is answered with 3 and never reaches the base handler; every other message goes
/// to the base form.
/// </summary>
protected override void WndProc(ref Message message){if(message.Msg==0x0021){message.Result=new IntPtr(3);return;}base.WndProc(ref message);}
public void UpdateProfile(MacroProfile profile){if(InvokeRequired){BeginInvoke((Action<MacroProfile>)UpdateProfile,profile);return;}
// A held slot that the new profile disables or moves out of hold mode gets SlotReleased right
// away, without waiting for the mouse.
if(held>=0&&(!profile.Slots[held].Enabled||profile.Slots[held].Mode!="hold"))ReleasePress(held);
for(int i=0;i<3;i++){names[i].Text=(i+1)+". "+profile.Slots[i].Name;launch[i].Enabled=profile.Slots[i].Enabled;modes[i]=profile.Slots[i].Mode;}}
/// <summary>
/// Clicking the running slot asks to stop everything, and clicking any other slot requests it. Hold
/// slots are skipped here because their press and release come from the mouse handlers.
/// </summary>
void RequestClick(int index){if(!launch[index].Enabled||modes[index]=="hold")return;if(running==index&&StopRequested!=null)StopRequested();else if(running!=index&&SlotRequested!=null)SlotRequested(index);}
/// <summary>
/// Only one slot can be held at a time. Pressing a second slot releases the first, so SlotReleased
/// is raised before SlotRequested.
/// </summary>
void RequestPress(int index){if(!launch[index].Enabled||modes[index]!="hold"||held==index)return;if(held>=0)ReleasePress(held);held=index;if(SlotRequested!=null)SlotRequested(index);}
void ReleasePress(int index){if(held!=index)return;held=-1;if(SlotReleased!=null)SlotReleased(index);}
protected override void OnFormClosed(FormClosedEventArgs e){if(held>=0)ReleasePress(held);base.OnFormClosed(e);}
/// <summary>
/// These hooks drive the same paths as the click and mouse handlers.
/// </summary>
internal void TestPress(int index){RequestPress(index);}internal void TestRelease(int index){ReleasePress(index);}internal void TestClick(int index){RequestClick(index);}
public void SetStatus(string text){if(InvokeRequired){BeginInvoke((Action<string>)SetStatus,text);return;}if(status.Text!=text)status.Text=text;}
/// <summary>
/// The range check runs before the call is marshalled, so a bad index throws on the caller's
/// thread. Passing -1 sets every button back to Старт.
/// </summary>
public void SetRunningSlot(int index){if(index<-1||index>2)throw new ArgumentOutOfRangeException("index");if(InvokeRequired){BeginInvoke((Action<int>)SetRunningSlot,index);return;}
running=index;for(int i=0;i<3;i++)launch[i].Text=i==running?"Стоп":"Старт";}}}
