/*
 * Checks that an activity queued on the shared SLS activity event pool reaches the
 * IActivityEventStore that the test application registers, even when the first post fails. The
 * store throws on its first call only and counts calls with Interlocked, so concurrent posts are
 * counted exactly. The test polls up to 100 times at 100 ms for the activity to arrive.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using MileZo.WebApp.Activities;
using MileZo.WebApp.Hosting;

namespace MileZo.Tests;

public class ActivityEventPoolTests
{
    private class FlakyActivityEventStore : IActivityEventStore
    {
        public readonly ConcurrentQueue<Activity> Posted = new();
        public int Calls;

        public Task PostActivity(Activity activity)
        {
            if (Interlocked.Increment(ref Calls) == 1)
            {
                throw new HttpRequestException("store unavailable");
            }

            Posted.Enqueue(activity);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task Queued_activities_reach_the_application_store_after_a_retry()
    {
        var store = new FlakyActivityEventStore();
        await using var app = await TestApp.StartAsync<AppBuildOptions>(options =>
            options.ConfigureServices += (services, _, _) => services.AddSingleton<IActivityEventStore>(store));

        using var activity = new Activity("queued").Start();
        AliyunSlsActivityEventPool.Instance.Enqueue(activity, ActivityStage.Stopped);

        for (var i = 0; i < 100 && store.Posted.IsEmpty; i++)
        {
            await Task.Delay(100);
        }

        Assert.Same(activity, Assert.Single(store.Posted));
        // Two calls are expected: the failed first post and one successful retry. A third call
        // would mean the activity was posted again.
        Assert.Equal(2, store.Calls);
    }
}
