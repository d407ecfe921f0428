/*
 * Coalesces update checks: concurrent callers share the running check, and repeat calls within
 * five minutes on the same boot are skipped; a check downloads the feed's inventory only when the
 * cache lacks that version and hash.
 */
using System.Security.Cryptography;
namespace BelvoVio.Updater;
public sealed class UpdateChecks
{
   IBootClock clock;Func<CancellationToken,Task<VerifiedAppInventory?>> readFeed;IUpdateCache cache;
   readonly object gate=new();Task? checking;ulong last;Guid boot;bool checkedOnce;
   public UpdateChecks(IBootClock clock,Func<CancellationToken,Task<VerifiedAppInventory?>> readFeed,IUpdateCache cache){this.clock=clock;this.readFeed=readFeed;this.cache=cache;}
   public Task CheckNowAsync(CancellationToken serviceLifetime)
   {
      lock(gate)
      {
         if(checking is {IsCompleted:false} running)return running;
         ulong now=clock.Milliseconds;
         // now>=last guards the unsigned subtraction, so a backward clock or a new boot id forces
         // a fresh check.
         if(checkedOnce && boot==clock.BootId && now>=last && now-last<300_000)return Task.CompletedTask;
         // Recorded before the check runs, so a failed check still starts the five-minute window.
         checkedOnce=true;boot=clock.BootId;last=now;
         return checking=CheckAsync(serviceLifetime);
      }
   }
   async Task CheckAsync(CancellationToken ct)
   {
      var inventory=await readFeed(ct);
      if(inventory is not null && !await cache.HasVerifiedAsync(inventory.Version,inventory.Sha256,ct))
         await cache.DownloadAndVerifyAsync(inventory,ct);
   }
   /// <summary>
   /// GetInt32's upper bound is exclusive, giving 225 to 255 minutes.
   /// </summary>
   public static TimeSpan NextTimerDelay()=>TimeSpan.FromMinutes(240+RandomNumberGenerator.GetInt32(-15,16));
}
