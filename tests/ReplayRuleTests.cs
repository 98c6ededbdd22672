using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Torrinex.Tests
{
    // D7 restore: the ledger of restored replay files that a restore skips by.
    public class ReplayRuleTests
    {
        [Fact]
        public void TheRestoreLedgerKeepsEveryEntryAddedFromSeveralThreads()
        {
            var path = Path.Combine(Player.NewDataFolder(), "replay-restore-ledger.json");
            var ledger = new ReplayRestoreLedger(path);
            Parallel.For(0, 200, new ParallelOptions { MaxDegreeOfParallelism = 4 }, i => ledger.Add(new RestoredFile { file = "match-" + i + ".wizreplay" }));
            var reread = new ReplayRestoreLedger(path);
            Assert.All(Enumerable.Range(0, 200), i => Assert.True(reread.Contains("match-" + i + ".wizreplay")));
        }
    }
}
