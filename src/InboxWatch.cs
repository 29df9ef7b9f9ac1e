using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

internal sealed class InboxWatch {
  readonly SettingsStore store;
  readonly MailAccount account;
  public InboxWatch(SettingsStore store,MailAccount account){this.store=store;this.account=account;}
  /// <summary>
  /// Reconnect loop. After a failure the wait doubles from 20 s up to a 120 s cap (20, 40, 80, 120,
  /// 120…), and one successful check resets it to 20.
  /// </summary>
  public async Task Run(Action<string> status,Action<MailNotice> notice,CancellationToken stop){
    Imap connection=null;
    var failureDelay=20;
    try{
      while(!stop.IsCancellationRequested){
        var waitSeconds=20;
        try{
          if(connection==null)connection=new Imap(account);
          Check(connection,notice,stop);
          status(L.T("Connected"));
          failureDelay=20;
        }catch(Exception error){
          // On cancellation the connection is not disposed here; the finally block disposes it.
          if(stop.IsCancellationRequested)break;
          if(connection!=null)connection.Dispose();
          connection=null;
          status(error is System.IO.IOException?error.Message:L.T("ConnectionFailed"));
          waitSeconds=failureDelay;
          failureDelay=Math.Min(120,failureDelay*2);
        }
        await Task.Delay(TimeSpan.FromSeconds(waitSeconds),stop).ConfigureAwait(false);
      }
    }catch(OperationCanceledException){
    }finally{
      if(connection!=null)connection.Dispose();
    }
  }
  internal void Check(Imap connection,Action<MailNotice> notice,CancellationToken stop){
    var inbox=connection.Inbox();
    uint uidValidity=inbox.Item1,nextUid=inbox.Item2,first;
    var saved=store.ReadCheckpoint(account.Id).Split(':');
    // A checkpoint that is missing, malformed, zero or from another UIDVALIDITY is replaced with
    // the current UIDNEXT, and nothing is notified. A first run therefore starts from now
    // instead of announcing the whole inbox.
    if(saved.Length!=2||!uint.TryParse(saved[0],out first)||first!=uidValidity||!uint.TryParse(saved[1],out first)||first==0){
      stop.ThrowIfCancellationRequested();
      store.WriteCheckpoint(account.Id,uidValidity,nextUid);
      return;
    }
    while(first<nextUid){
      stop.ThrowIfCancellationRequested();
      // UIDs are scanned in windows of at most 1000. The ulong arithmetic keeps first+1000 from
      // wrapping near uint.MaxValue. For example, first=5 and nextUid=2500 gives limit 1005 and a
      // search of 5..1004.
      var limit=(uint)Math.Min((ulong)nextUid,first+1000UL);
      var ids=connection.Search(first,limit-1);
      for(var i=0;i<ids.Count;i+=20){
        var batch=ids.Skip(i).Take(20).ToList();
        var messages=connection.Headers(batch);
        var missing=batch.Where(id=>!messages.ContainsKey(id)).ToList();
        // If headers are missing for UIDs that still match a search, throw so the checkpoint does
        // not move past them. UIDs that no longer match are skipped.
        if(missing.Count>0){
          var recheck=connection.Search(missing[0],missing[missing.Count-1]);
          if(recheck.Intersect(missing).Any())throw new System.IO.IOException(L.T("HeadersIncomplete"));
        }
        stop.ThrowIfCancellationRequested();
        // The checkpoint is written before the notices, so an interruption here loses those
        // notices rather than repeating them.
        store.WriteCheckpoint(account.Id,uidValidity,batch[batch.Count-1]+1);
        foreach(var item in messages.Values)notice(item);
      }
      stop.ThrowIfCancellationRequested();
      // The window's end is saved even when it held no UIDs.
      store.WriteCheckpoint(account.Id,uidValidity,limit);
      first=limit;
    }
  }
}
