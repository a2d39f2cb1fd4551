/*
 * Plays one macro at a time against a client through IMacroTransport, advanced by Tick with a
 * monotonic millisecond clock. Each key step publishes a whole 256-byte key state under a new
 * sequence number and waits until the client's feedback reports that sequence as applied, giving
 * up after 2000 ms. Delays and repeat gaps are timed from the same clock. PressSlot, PressAuto,
 * ReleaseSlot and Stop queue or cancel work, and Tick starts the queued slot and moves through its
 * steps. Stops, unsafe feedback and transport errors publish an all-released state, and when the
 * object is built with a game process id, a named mutex keeps a second instance from automating
 * that process until this one is idle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
namespace TorriTec.Launcher{
/// <summary>
/// Playback goes on only while the feedback reports Connected, InWorld and not TextInput.
/// AppliedSequence is matched against the sequence being awaited.
/// </summary>
public sealed class MacroFeedback{public bool Connected{get;set;}public bool InWorld{get;set;}public bool TextInput{get;set;}public uint AppliedSequence{get;set;}public string Message{get;set;}}
/// <summary>
/// When Steps is non-null it is played like slot steps. When Steps is null, Tick sends Slot, Item,
/// WorldEpoch and Quantity as a consumable request instead.
/// </summary>
internal sealed class MacroAutoAction{internal List<MacroStep> Steps;internal int Slot;internal uint Item;internal uint WorldEpoch;internal uint Quantity;}
/// <summary>
/// awaiting holds the unacknowledged sequence, with 0 meaning none. clearing and consuming mark
/// which kind of publish it was, and releaseRequired stays true while a key release is still owed.
/// running and queued hold 0-2 for profile slots, AutoSlot for the auto source, and -1 for none.
/// </summary>
public sealed class MacroPlayback:IDisposable{public const int AutoSlot=3;const long AckTimeout=2000;const int RepeatGap=30;readonly IMacroTransport transport;readonly Mutex automation;readonly Func<bool> childExited;bool ownsAutomation;bool automationUncertain;MacroProfile profile;byte[] keys=new byte[256];uint sequence;uint awaiting;long sentAt;bool sentClockKnown;bool clearing;bool consuming;bool releaseRequired;Func<long,MacroAutoAction> autoNext;List<MacroStep> autoSteps;int running=-1,queued=-1,step;long clock;bool clockKnown;bool delayActive;long delayUntil;bool repeatWaiting;long repeatUntil;string status="Макросы готовы";bool disposed;
/// <summary>
/// Copy validates the profile and builds new slot and step lists, so later edits to the caller's
/// lists do not reach playback.
/// </summary>
public MacroPlayback(MacroProfile profile,IMacroTransport transport){if(transport==null)throw new ArgumentNullException("transport");this.profile=Copy(profile);this.transport=transport;}
/// <summary>
/// The public constructor leaves automation null, and TryAcquireAutomation then always succeeds.
/// This constructor adds the lock for one game process.
/// </summary>
internal MacroPlayback(MacroProfile profile,IMacroTransport transport,uint gameProcessId,Func<bool> childExited):this(profile,transport){
if(gameProcessId==0)throw new ArgumentOutOfRangeException("gameProcessId");if(childExited==null)throw new ArgumentNullException("childExited");this.childExited=childExited;
automation=new Mutex(false,AutomationMutexName(gameProcessId));}
internal static string AutomationMutexName(uint gameProcessId){return @"Local\TorriTec.Automation."+gameProcessId.ToString(CultureInfo.InvariantCulture);}
public int RunningSlot{get{return running;}}public bool AutoRequested{get{return running==AutoSlot||queued==AutoSlot;}}public string Status{get{return status;}}public uint InterruptionSequence{get;private set;}public MacroStopReason InterruptionReason{get;private set;}
/// <summary>
/// The copy is made before Stop, so if validation throws, the current macro keeps running.
/// </summary>
public void SetProfile(MacroProfile value){EnsureAlive();var copy=Copy(value);Stop(MacroStopReason.ProfileChanged);profile=copy;}
public void PressSlot(int index){EnsureAlive();if(index<0||index>=3)throw new ArgumentOutOfRangeException("index");var slot=profile.Slots[index];
// A slot with mouse steps is refused before anything is stopped or queued.
if(!slot.Enabled){status="Слот выключен";return;}foreach(var step in slot.Steps)if(step.Action=="mouseDown"||step.Action=="mouseUp"){status="Кнопки мыши пока не поддерживаются";return;}
// Pressing an active slot again stops it only in toggle mode; other modes ignore the repeat press.
if(running==index||queued==index){if(slot.Mode=="toggle")Stop();return;}
bool wasActive=running!=-1||awaiting!=0||releaseRequired;
// Stop publishes a release first. The new slot then waits in queued until Tick sees that release
// acknowledged. If the mutex is busy, nothing is queued.
if(wasActive)Stop();if(!TryAcquireAutomation())return;queued=index;status=wasActive?"Ожидание отпускания клавиш":"Ожидание клиента";}
public void ReleaseSlot(int index){EnsureAlive();if(index<0||index>=3)throw new ArgumentOutOfRangeException("index");
// A hold slot stops on release only when the feedback passes CheckSafety; when the check fails,
// Abort has already stopped it.
if(profile.Slots[index].Mode=="hold"&&(running==index||queued==index))try{if(CheckSafety(transport.Read()))Stop();}catch(Exception ex){TransportFailure(ex);}}
internal void PressAuto(Func<long,MacroAutoAction> next){EnsureAlive();if(next==null)throw new ArgumentNullException("next");
// Calling PressAuto again while auto is queued or running cancels it, like a toggle.
if(AutoRequested){Stop();return;}if(running!=-1||awaiting!=0||releaseRequired)Stop();if(!TryAcquireAutomation())return;autoNext=next;queued=AutoSlot;status="Ожидание клиента";}
public void Stop(){Stop(MacroStopReason.None);}
/// <summary>
/// The interruption is recorded before running and queued are cleared, so RecordInterruption still
/// sees the macro as active.
/// </summary>
public void Stop(MacroStopReason reason){if(disposed)return;RecordInterruption(reason);queued=-1;running=-1;autoNext=null;ResetTiming();status="Макрос остановлен";
// A release that is already in flight is not sent again, and Tick waits for its ack. Otherwise a
// release is published whenever keys might still be down.
if(clearing&&awaiting!=0)return;if(awaiting!=0||HasKeys()||releaseRequired)ClearNow();ReleaseAutomationIfIdle();}
/// <summary>
/// The clock check throws before any state changes.
/// </summary>
public void Tick(long monotonicMilliseconds){EnsureAlive();if(monotonicMilliseconds<0||(clockKnown&&monotonicMilliseconds<clock))throw new ArgumentOutOfRangeException("monotonicMilliseconds","Clock must be nonnegative and monotonic.");clock=monotonicMilliseconds;clockKnown=true;try{
// An abandoned mutex leaves ownership uncertain, and from then on Tick does nothing.
if(automationUncertain)return;
transport.Heartbeat();var feedback=transport.Read();if(!CheckSafety(feedback))return;
// A release still owed from an earlier failure is retried before any other work.
if(releaseRequired&&awaiting==0){ClearNow();return;}
// sentAt is filled in here if Publish ran before any clock was known. For example, a publish at
// 1000 with no ack by the tick at 3000 times out. A timed-out release is not sent again.
if(awaiting!=0){if(!sentClockKnown){sentAt=clock;sentClockKnown=true;}if(feedback.AppliedSequence==awaiting){AcceptAck();if(awaiting!=0)return;}else{if(clock-sentAt>=AckTimeout){bool wasClearing=clearing;RecordInterruption(MacroStopReason.AckTimeout);running=-1;queued=-1;autoNext=null;ResetTiming();status="Клиент не подтвердил макрос: тайм-аут";if(!wasClearing)ClearNow();}return;}}
// A queued slot always starts at step 0 with fresh timing.
if(running==-1&&queued!=-1){running=queued;queued=-1;step=0;ResetTiming();status="Выполняется: "+(running==AutoSlot?"Macro 0":profile.Slots[running].Name);}
if(running==-1)return;
bool auto=running==AutoSlot;
// The auto source is asked for its next action only between actions. A null action waits for the
// next tick, and running is checked again in case playback stopped during the callback. An empty
// step list is dropped.
if(auto&&autoSteps==null){var action=autoNext==null?null:autoNext(clock);if(running!=AutoSlot||action==null)return;if(action.Steps==null){PublishConsumable(action);return;}autoSteps=action.Steps;if(autoSteps.Count==0){autoSteps=null;return;}step=0;}
var steps=auto?autoSteps:profile.Slots[running].Steps;
// When the repeat gap ends, the slot restarts from its first step.
if(repeatWaiting){if(clock<repeatUntil)return;repeatWaiting=false;step=0;}
// Delays advance within the same tick. A key step publishes one changed key and returns, and step
// moves on only in AcceptAck. Bit 256 of a code becomes bit 128: code 285 gives 29|128=157.
while(step<steps.Count){var current=steps[step];if(current.Action=="delay"){if(!delayActive){delayActive=true;delayUntil=SaturatingAdd(clock,current.Milliseconds);}if(clock<delayUntil)return;delayActive=false;step++;continue;}var desired=(byte[])keys.Clone();int key=(current.Code&255)|((current.Code&256)!=0?128:0);desired[key]=current.Action=="keyDown"?(byte)1:(byte)0;Publish(desired,false);return;}
// At the end of the steps, auto fetches a new action on the next tick, a once-mode slot ends, and
// any other mode waits 30 ms and repeats. The finally block frees the mutex after any tick that
// leaves nothing running or owed.
if(auto){autoSteps=null;step=0;}else if(profile.Slots[running].Mode=="once"){running=-1;status="Макрос завершён";}else{repeatWaiting=true;repeatUntil=SaturatingAdd(clock,RepeatGap);}}catch(Exception ex){TransportFailure(ex);}finally{ReleaseAutomationIfIdle();}}
/// <summary>
/// A consumable ack is followed by a release publish. A release ack clears the owed flag, and a key
/// ack advances step.
/// </summary>
void AcceptAck(){awaiting=0;sentClockKnown=false;if(consuming){consuming=false;ClearNow();return;}if(clearing){clearing=false;releaseRequired=false;return;}if(running!=-1)step++;}
bool CheckSafety(MacroFeedback feedback){
if(feedback!=null&&feedback.Connected&&feedback.InWorld&&!feedback.TextInput)return true;
// The checks run in order: lost connection first, then text input, then world state.
string reason=feedback==null||!feedback.Connected?"Нет связи с клиентом":feedback.TextInput?"Макрос остановлен: открыт ввод текста":"Макрос остановлен: персонаж вне мира";
MacroStopReason cause=feedback==null||!feedback.Connected?MacroStopReason.TransportError:feedback.TextInput?MacroStopReason.TextInput:MacroStopReason.WorldUnavailable;
Abort(reason,cause);
// A release ack that arrives with unsafe feedback is still accepted here, because Tick returns
// before its own ack check.
if(feedback!=null&&clearing&&awaiting!=0&&feedback.AppliedSequence==awaiting)AcceptAck();return false;}
/// <summary>
/// No new release is published while one is already awaiting its ack.
/// </summary>
void Abort(string reason,MacroStopReason interruption){RecordInterruption(interruption);queued=-1;running=-1;autoNext=null;ResetTiming();if(!clearing||awaiting==0){
if(awaiting!=0||HasKeys()||releaseRequired)ClearNow();}status=reason;}
void ClearNow(){releaseRequired=true;try{Publish(new byte[256],true);}catch(Exception ex){TransportFailure(ex);}}
/// <summary>
/// Sequence numbers skip 0, because awaiting uses 0 to mean nothing pending; after 4294967295 comes
/// 1. releaseRequired is set before transport.Publish so that a throw leaves a release owed. It is
/// cleared only for key publishes, because a clear stays owed until it is acknowledged.
/// </summary>
void Publish(byte[] desired,bool clear){sequence++;if(sequence==0)sequence++;releaseRequired=true;transport.Publish(sequence,(byte[])desired.Clone());keys=desired;awaiting=sequence;clearing=clear;consuming=false;if(!clear)releaseRequired=false;sentAt=clock;sentClockKnown=clockKnown;}
/// <summary>
/// This path needs a consumable-capable transport and no keys down. Otherwise it throws, and the
/// catch in Tick treats that as a transport failure.
/// </summary>
void PublishConsumable(MacroAutoAction action){var native=transport as IMacroConsumableTransport;if(native==null||HasKeys())throw new InvalidOperationException("Consumable dispatch requires the idle owned transport.");
sequence++;if(sequence==0)sequence++;releaseRequired=true;native.PublishConsumable(sequence,action.Slot,action.Item,action.WorldEpoch,action.Quantity);keys=new byte[256];awaiting=sequence;clearing=false;consuming=true;sentAt=clock;sentClockKnown=clockKnown;}
void TransportFailure(Exception ex){RecordInterruption(MacroStopReason.TransportError);running=-1;queued=-1;autoNext=null;ResetTiming();
bool wasUncertain=awaiting!=0||HasKeys()||releaseRequired;
awaiting=0;clearing=false;consuming=false;releaseRequired=wasUncertain;
// If the release publish also throws, a release is left owed and Tick retries it through ClearNow.
if(wasUncertain)try{Publish(new byte[256],true);}catch{awaiting=0;clearing=false;releaseRequired=true;}status="Ошибка связи с клиентом: "+ex.GetType().Name;}
bool TryAcquireAutomation(){
// WaitOne(0) tries without blocking. An abandoned mutex counts as owned but marks ownership
// uncertain, which makes this and every later attempt fail.
if(!automationUncertain){if(automation==null||ownsAutomation)return true;try{ownsAutomation=automation.WaitOne(0);}catch(AbandonedMutexException){ownsAutomation=true;automationUncertain=true;}if(ownsAutomation&&!automationUncertain)return true;}
status=automationUncertain?"Перезапустите клиент":"Автоматизация уже запущена";RecordInterruption(automationUncertain?MacroStopReason.AutomationUncertain:MacroStopReason.AutomationBusy);return false;}
void ReleaseAutomationIfIdle(){if(!automationUncertain&&running==-1&&queued==-1&&awaiting==0&&!releaseRequired&&!HasKeys())ReleaseAutomation();}
void ReleaseAutomation(){if(!ownsAutomation)return;automation.ReleaseMutex();ownsAutomation=false;}
void RecordInterruption(MacroStopReason reason){
// Reasons are recorded only while something is running or queued. Busy and uncertain automation
// are the exceptions, recorded even when idle. InterruptionSequence skips 0 when it wraps.
if(reason==MacroStopReason.None||(running==-1&&queued==-1&&reason!=MacroStopReason.AutomationBusy&&reason!=MacroStopReason.AutomationUncertain))return;
InterruptionReason=reason;InterruptionSequence++;if(InterruptionSequence==0)InterruptionSequence=1;}
bool HasKeys(){foreach(byte b in keys)if(b!=0)return true;return false;}
void ResetTiming(){delayActive=false;repeatWaiting=false;autoSteps=null;}
/// <summary>
/// The sum is capped at long.MaxValue instead of overflowing.
/// </summary>
static long SaturatingAdd(long value,int amount){return value>long.MaxValue-amount?long.MaxValue:value+amount;}
void EnsureAlive(){if(disposed)throw new ObjectDisposedException("MacroPlayback");}
static MacroProfile Copy(MacroProfile value){MacroValidator.Validate(value);var copy=new MacroProfile{Version=value.Version,Slots=new List<MacroSlot>()};
foreach(var slot in value.Slots){var s=new MacroSlot{Name=slot.Name,Enabled=slot.Enabled,TriggerKey=slot.TriggerKey,Mode=slot.Mode,Steps=new List<MacroStep>()};
foreach(var step in slot.Steps)s.Steps.Add(new MacroStep{Action=step.Action,Code=step.Code,Milliseconds=step.Milliseconds});
copy.Slots.Add(s);}return copy;}
public void Dispose(){if(disposed)return;Stop();
// Dispose keeps ticking every 20 ms until the release is acknowledged and the mutex freed, or
// until childExited returns true. An exception from childExited counts as not exited, so an
// uncertain mutex is released only once the child has exited.
while(ownsAutomation){bool exited=false;try{exited=childExited();}catch{}if(exited){ReleaseAutomation();break;}Tick(clockKnown?SaturatingAdd(clock,20):0);if(ownsAutomation)Thread.Sleep(20);}
// The transport is disposed even if that throws, and the mutex handle is disposed after it.
disposed=true;try{try{transport.Dispose();}catch{}}finally{if(automation!=null)automation.Dispose();}}}}
