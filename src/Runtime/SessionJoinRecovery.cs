/*
 * Joins a multiplayer session for an account. If the join fails because the session is not found
 * or is full, it retries with backoff. On each retry it first looks among the sessions the backend
 * lists as joined for a membership that matches the target, so it can reconnect rather than join
 * again. Every wait and backend call goes through one check for cancellation, the caller's current
 * flag and a 25-second deadline. A result that fails the check afterwards is passed to Discard
 * before the error is thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Unity.Services.Multiplayer;
namespace Torrinex{internal sealed class SessionJoinMembership{internal string Id,Code;internal string PlayerId;internal bool Member,IsHost;}internal static class SessionJoinRecovery{internal const int MaxRecoveryAttempts=3,MaxMembershipReads=8;internal const double BudgetSeconds=25;internal static bool Recoverable(Exception error){var e=error as SessionException;return e!=null&&(e.Error==SessionError.SessionNotFound||e.Error==SessionError.SessionFull);}internal static async Task<T> Connect<T>(SessionJoinTarget target,string account,ISessionJoinBackend<T> service,Func<bool> current,CancellationToken cancellation,Func<double>clock=null,Func<int,CancellationToken,Task>delay=null,Action<string>diagnostic=null){var timer=Stopwatch.StartNew();if(clock==null)clock=()=>timer.Elapsed.TotalSeconds;if(delay==null)delay=(ms,token)=>Task.Delay(ms,token);var deadline=clock()+BudgetSeconds;Exception recovery=null;Action Ensure=delegate{cancellation.ThrowIfCancellationRequested();if(!current())throw new OperationCanceledException();if(clock()>=deadline)throw new TimeoutException(caa.eei.CMY());};Func<int,Task>Wait=async delegate(int milliseconds){Ensure();await delay(milliseconds,cancellation);Ensure();};Func<Func<Task<T>>,Task<T>>WithEpoch=async delegate(Func<Task<T>>operation){Ensure();var trip=await operation();try{Ensure();return trip;}catch(Exception){await service.Discard(trip);throw;}};
// The account is required, and so is at least one of the target's Id or Code.
if(string.IsNullOrEmpty(account)||target.Id.Length==0&&target.Code.Length==0)throw new ArgumentException(caa.eei.CMy());
int membershipReads=0;
// Only not-found and full errors are caught here; any other error escapes at once.
try{return await WithEpoch(service.Join);}catch(Exception e)when(Recoverable(e)){recovery=e;}
for(var attempt=0;attempt<MaxRecoveryAttempts;attempt++){
// The backoff doubles on each attempt: 1500, 3000, then 6000 ms.
diagnostic?.Invoke(caa.eei.CMZ()+((SessionException)recovery).Error);await Wait(1500<<attempt);
try{
Ensure();string match=null;var ids=await service.JoinedIds()??new List<string>();Ensure();var readsBefore=membershipReads;var owned=new HashSet<string>(StringComparer.Ordinal);
// Blank and duplicate ids are skipped, and when the target has an Id, only that id is read.
foreach(var id in ids){if(string.IsNullOrEmpty(id)||!owned.Add(id)||target.Id.Length>0&&target.Id!=id)continue;
// The read counter spans all attempts, so one call makes at most 8 membership reads.
if(++membershipReads>MaxMembershipReads)throw new InvalidOperationException(caa.eei.CMz());
if(membershipReads>1)await Wait(1100);
Ensure();var membership=await service.Read(id);Ensure();if(membership!=null&&membership.Id==id&&target.Matches(membership,account)){match=id;break;}}
if(match!=null){await Wait(1100);diagnostic?.Invoke(caa.eei.CmA());return await WithEpoch(delegate{return service.Reconnect(match);});}
// If no owned session matches, a full session is not retried with a fresh join.
var sessionMiss=recovery as SessionException;if(sessionMiss!=null&&sessionMiss.Error==SessionError.SessionFull)throw new InvalidOperationException(caa.eei.Cma(),recovery);
// A recoverable failure here feeds the next attempt, and after the third attempt the last such
// error is rethrown.
if(membershipReads>readsBefore)await Wait(1100);diagnostic?.Invoke(caa.eei.CmB());return await WithEpoch(service.Join);}catch(Exception followup)when(Recoverable(followup)){recovery=followup;}}throw recovery;}
}}
