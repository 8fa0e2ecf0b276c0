/*
 * Checks pipeline runtime pieces from the outside. Post-processor discovery must run before its
 * getters, which then return cached, priority-sorted lists. Hash ids are built from folder, name
 * and kind. A dispatcher runs tasks queued by worker threads only when the test thread calls
 * ProcessTasks. The binary readers fill animation targets and counted arrays from a stream. Each
 * test builds its own inputs; the animation test reads Wave.bin from the shared data folder
 * through TestFolder.data.
 */
using System.Threading;
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.Importers.Internal;
using Colossal.AssetPipeline.PostProcessors;
using Unity.Collections;

namespace Colossal.Tests.Pipeline
{
    /// <summary>Post-processor discovery, stable ids, main-thread dispatcher, export data readers.</summary>
    public class RuntimeTests
    {
        /// <summary>
        /// Keeps only processors defined in the pipeline's own assembly, so processors from other
        /// loaded assemblies cannot change the counts or positions asserted below; yields their
        /// type names.
        /// </summary>
        private static IEnumerable<string> Names<T>(IEnumerable<T> processors) =>
            processors.Where(p => p.GetType().Assembly == typeof(PostProcessorCache).Assembly).Select(p => p.GetType().Name);

        [Fact]
        public void PostProcessorsAreFoundOnceAndOrderedByPriority()
        {
            var step = new Colossal.AssetPipeline.Diagnostic.Report.ImportStep("Cache");
            // The cache is filled here, before any getter is called, and the step collects the log
            // lines that the last assert checks.
            PostProcessorCache.CachePostProcessors(step);

            var geometry = PostProcessorCache.GetGeometryPostProcessors();
            // Two calls return the same instance, so the getter hands out the cached list rather
            // than building a new one each time.
            Assert.Same(geometry, PostProcessorCache.GetGeometryPostProcessors());
            // The priorities equal their own ascending sort, so the list is ordered by priority,
            // with equal priorities allowed side by side.
            Assert.Equal(geometry.Select(p => p.priority).OrderBy(p => p), geometry.Select(p => p.priority));
            var names = Names(geometry).ToArray();
            // Six geometry processors come from the pipeline: impostor first, skin third and
            // attribute packing last.
            Assert.Equal(("ImpostorPostProcessor", "SkinPostProcessor", "AttributePackingPostProcessor", 6), (names[0], names[2], names[5], names.Length));
            Assert.Equal(new[] { "SurfacePostProcessor", "EmissiveBakingPostProcessor" }, Names(PostProcessorCache.GetModelSurfacePostProcessors()));
            // Model and texture processors from the pipeline number four together.
            Assert.Equal(4, Names(PostProcessorCache.GetModelPostProcessors()).Concat(Names(PostProcessorCache.GetTexturePostProcessors())).Count());
            Assert.Contains(step.messages, m => m.Item1.StartsWith("Geometry Post Processors: Impostor"));
        }

        [Fact]
        public void HashesAreStableByPathNameAndKind()
        {
            // A one-pixel texture backed by four bytes (a single RGBA texel); the using disposes
            // it at the end of the test.
            using var texture = TextureImporter.Texture.CreateUncompressed1Mip("Roof", 1, 1, true, new NativeArray<byte>(4, Allocator.Persistent));

            // A texture's id is the hash of folder, name and kind joined as "Art/Roof.Texture".
            Assert.Equal(HashUtils.GetHash("Art/Roof.Texture"), HashUtils.GetHash(texture, "Art"));
            // Converting to a Unity texture keeps the same id, because the name and kind do not
            // change.
            Assert.Equal(HashUtils.GetHash(texture, "Art"), HashUtils.GetHash(texture.ToUnityTexture(), "Art"));
            // A Surface with the same name and folder gets a different id, since its kind part
            // differs.
            Assert.NotEqual(HashUtils.GetHash(texture, "Art"), HashUtils.GetHash(new Surface("Roof"), "Art"));
            // GetObjectName appends an underscore and the GameObject hash for that name and
            // folder.
            Assert.Equal("House_" + HashUtils.GetHash(new UnityEngine.GameObject("House"), "Art"), HashUtils.GetObjectName("House", "Art"));
            // Without a path every id is new.
            Assert.NotEqual(HashUtils.GetHash((string)null), HashUtils.GetHash((string)null));
            // CreateNew returns a fresh id on each call.
            Assert.NotEqual(HashUtils.CreateNew(), HashUtils.CreateNew());
        }

        [Fact]
        public void DispatcherRunsWorkerTasksOnTheMainThreadInOrder()
        {
            // Queued tasks run on whichever thread calls ProcessTasks, which here is the test
            // thread.
            var dispatcher = new MainThreadDispatcher();
            var ranOn = 0;
            // The worker blocks on result until the test thread runs the task; the task returns
            // the id of the thread that ran it.
            var worker = new Thread(() => ranOn = dispatcher.Dispatch(() => Environment.CurrentManagedThreadId).result);
            worker.Start();
            // The loop keeps draining while the worker lives; without it the worker would wait on
            // its result forever.
            while (worker.IsAlive)
                dispatcher.ProcessTasks();
            Assert.Equal(Environment.CurrentManagedThreadId, ranOn);

            // A task whose result was read once can be waited on and read again.
            var twice = dispatcher.Dispatch(() => 7);
            // The task runs here, so the result read on the next line is already set.
            dispatcher.ProcessTasks();
            Assert.Equal(7, twice.result);
            // A second thread waits on the finished task and reads it again. It is a background
            // thread, so a hang cannot keep the process alive, and Join's five-second limit turns
            // a hang into a failure.
            var again = new Thread(() => { twice.Wait(); _ = twice.result; }) { IsBackground = true };
            again.Start();
            Assert.True(again.Join(5000));

            var order = new List<int>();
            // Three tasks are queued without draining, each appending its own index.
            var tasks = Enumerable.Range(1, 3).Select(i => dispatcher.Dispatch(() => order.Add(i))).ToList();
            // All three stay queued until ProcessTasks runs.
            Assert.Equal((3, true), (dispatcher.pendingTasksCount, dispatcher.hasPendingTasks));
            dispatcher.ProcessTasks();
            // Each task is awaited before the order is checked.
            tasks.ForEach(t => t.Wait());
            Assert.Equal(new[] { 1, 2, 3 }, order);
            // Draining empties the queue.
            Assert.False(dispatcher.hasPendingTasks);
        }

        [Fact]
        public void DispatcherRunsTasksAddedWhileItDrains()
        {
            // A task queued between the drain and the event's reset used to stay queued for good.
            var dispatcher = new MainThreadDispatcher();
            // The sum is a long updated with Interlocked, because both workers add to it
            // concurrently.
            var sum = 0L;
            // Two background workers each dispatch 50000 tasks one at a time, blocking on every
            // result.
            var workers = Enumerable.Range(0, 2).Select(_ => new Thread(() =>
            {
                // Because result blocks until the task has run, the captured i still holds the
                // current loop value when the task reads it.
                for (var i = 0; i < 50000; i++)
                    Interlocked.Add(ref sum, dispatcher.Dispatch(() => i).result);
            }) { IsBackground = true }).ToList();
            workers.ForEach(w => w.Start());
            // A 30-second cap means a task stuck in the queue ends the loop and fails the sum
            // assert instead of hanging the run.
            var timeout = System.Diagnostics.Stopwatch.StartNew();
            while (workers.Any(w => w.IsAlive) && timeout.Elapsed < TimeSpan.FromSeconds(30))
                dispatcher.ProcessTasks();
            // Each worker adds 0 through 49999, which is 49999 * 50000 / 2 = 1,249,975,000. Both
            // together give 2,499,950,000, beyond int range, hence the long arithmetic.
            Assert.Equal(2L * 49999 * 50000 / 2, Interlocked.Read(ref sum));
        }

        [Fact]
        public void ReadBinFileFillsEveryTargetMirrored()
        {
            // Two frames with a two-bone template, one single-bone shape target and one
            // single-bone prop target; the reader fills each target to these sizes.
            var animation = new AnimationExportAsset
            {
                frameCount = 2,
                templateAnimationData = new AnimationTargetData { boneCount = 2 },
                shapeAnimationData = new() { new AnimationTargetData { boneCount = 1 } },
                propAnimationData = new() { new AnimationTargetData { boneCount = 1 } },
            };

            animation.ReadBinFile(TestFolder.data + "/animation/Wave.bin");

            Assert.Equal(new[] { 0, 1 }, animation.templateAnimationData.boneIndices);
            // Elements run frame by frame with the bones inside each frame, so with two bones
            // index 2 is frame 1, bone 0.
            var frame1Bone0 = animation.templateAnimationData.elements[2]; // x and z negated
            Assert.Equal((-2f, 2f, -3f), (frame1Bone0.position.x, frame1Bone0.position.y, frame1Bone0.position.z));
            Assert.Equal(new Unity.Mathematics.float4(-0.5f, 0, -0.5f, 0.5f), frame1Bone0.rotation);
            // The shape target's single bone has index 5, and elements[1] is its frame 1.
            Assert.Equal((5, -1f), (animation.shapeAnimationData[0].boneIndices[0], animation.shapeAnimationData[0].elements[1].position.z));
            Assert.Equal((7, -5f), (animation.propAnimationData[0].boneIndices[0], animation.propAnimationData[0].elements[1].position.x));
            // Asking for a third frame makes the reader run past the end of the stream.
            animation.frameCount = 3; // more frames than the file holds
            Assert.Throws<EndOfStreamException>(() => animation.ReadBinFile(TestFolder.data + "/animation/Wave.bin"));
        }

        /// <summary>
        /// A minimal IDeserialize that reads one length-prefixed string, used to drive
        /// ReadObjectArray.
        /// </summary>
        private class Bone : IDeserialize
        {
            public string name;

            public void Deserialize(BinaryReader reader) => name = reader.ReadString();
        }

        [Fact]
        public void ReaderExtensionsReadCountedArrays()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            // Each array is an int count followed by its items: here two ints.
            writer.Write(2); writer.Write(7); writer.Write(-3);
            // A count of one, then one string.
            writer.Write(1); writer.Write("Root");
            // Two strings that ReadObjectArray turns into two Bone objects.
            writer.Write(2); writer.Write("Tip"); writer.Write("End");
            // A negative count, which makes the next ReadIntArray throw OverflowException.
            writer.Write(-1);
            // The stream is rewound so the reader starts at the first count.
            stream.Position = 0;
            var reader = new BinaryReader(stream);

            Assert.Equal(new[] { 7, -3 }, reader.ReadIntArray());
            Assert.Equal(new[] { "Root" }, reader.ReadStringArray());
            Assert.Equal(new[] { "Tip", "End" }, reader.ReadObjectArray<Bone>().Select(b => b.name));
            Assert.Throws<OverflowException>(() => reader.ReadIntArray());
        }
    }
}
