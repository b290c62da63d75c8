using System.Threading;
using Shared.Utility;
using Xunit;

namespace Security.Tests.Utility
{
    public class UpdateSchedulerTests
    {
        [Fact]
        public void SchedulerWithoutAutoSchedulingTriggersOncePerScheduledUpdate()
        {
            var scheduler = new UpdateScheduler(50, autoSchedule: false);
            var triggered = 0;
            scheduler.Triggered += () => Interlocked.Increment(ref triggered);

            scheduler.ScheduleNewUpdate();
            Thread.Sleep(1000);
            scheduler.Reset();

            Assert.Equal(1, triggered);
        }
    }
}
