/*
 * Drives each job through Guard, which turns any thrown error or cancellation into a Failed status
 * instead of letting the fire-and-forget task fault. A new job submits a request through
 * SplatClient and saves a pending record as soon as the operation id arrives. A resumed job either
 * publishes an already downloaded folder or polls the stored operation. Both paths meet in
 * FinishAsync, which downloads the world and hands off to PublishAsync. The pending record is
 * removed only when publishing succeeds or the operation fails in a way that cannot be resumed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AILib.Splats;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Splats.Internal
{
    /// <summary>
    /// Runs Batch-tab jobs end to end: generate a world from a prompt and one reference image,
    /// wait for it, download it into the splat cache, then publish it to the shared library.
    /// Each job is kept in <see cref="SplatPendingStore"/> until it is published, so a job cut
    /// off at any step is picked up again by <see cref="ResumeJob"/>.
    /// </summary>
    internal class SplatBatchJobRunner
    {
        /// <summary>Starts a new job; the returned record reports its progress through Changed.</summary>
        public SplatBatchJob StartJob(SplatBatchJob job, CancellationToken ct)
        {
            // Not awaited: the caller gets the job at once and follows later status changes
            // through the job itself.
            RunNewAsync(job, ct).Forget();
            return job;
        }

        /// <summary>Picks up a job left pending: keeps polling its operation, or goes straight to
        /// publishing when the world was already downloaded.</summary>
        public SplatBatchJob ResumeJob(SplatPendingGeneration pending, CancellationToken ct)
        {
            // Rebuilds the UI-facing job from the stored record; null keywords become an empty
            // list.
            var job = new SplatBatchJob
            {
                Prompt = pending.Prompt,
                ImagePath = pending.ImagePath,
                Keywords = pending.Keywords ?? new List<string>(),
                Model = pending.Model,
                OperationId = pending.OperationId,
                DownloadedFolder = pending.DownloadedFolder,
            };
            job.Set(SplatBatchStatus.Queued, "Resuming…");
            RunResumedAsync(job, pending, ct).Forget();
            return job;
        }

        async UniTaskVoid RunNewAsync(SplatBatchJob job, CancellationToken ct)
        {
            SplatPendingGeneration pending = null;
            await Guard(job, async () =>
            {
                // A blank image path means a text-only request. Otherwise it is an image request,
                // and the source goes to ImageUrl when it starts with http (which also covers
                // https) or to ImageFilePath when it does not.
                var request = new SplatGenerationRequest
                {
                    Kind = string.IsNullOrWhiteSpace(job.ImagePath) ? SplatPromptKind.Text : SplatPromptKind.Image,
                    TextPrompt = job.Prompt,
                };
                // A blank model keeps the request's own default, and that default is also what
                // gets saved in the pending record below.
                if (!string.IsNullOrWhiteSpace(job.Model))
                    request.Model = job.Model;
                if (!string.IsNullOrWhiteSpace(job.ImagePath))
                {
                    if (job.ImagePath.StartsWith("http")) request.ImageUrl = job.ImagePath;
                    else request.ImageFilePath = job.ImagePath;
                }
                job.Set(SplatBatchStatus.Generating, "Submitting…");
                SplatWorldResult world = await new SplatClient().GenerateAsync(request,
                    (_, message) => job.Set(SplatBatchStatus.Generating, message),
                    id =>
                    {
                        // Runs once the service returns an operation id; saving the record here,
                        // before the wait ends, lets a later run resume the job. If this callback
                        // never runs, pending stays null and the job is downloaded but not
                        // published.
                        job.OperationId = id;
                        pending = new SplatPendingGeneration
                        {
                            OperationId = id,
                            Prompt = job.Prompt,
                            Model = request.Model,
                            StartedUtc = DateTime.UtcNow,
                            UploadToLibrary = true,
                            ImagePath = job.ImagePath,
                            Keywords = job.Keywords,
                            Description = job.Prompt,
                            LibraryGameId = SplatLibraryConfig.GameId,
                        };
                        SplatPendingStore.Add(pending);
                    }, ct);
                await FinishAsync(job, world, pending);
            });
        }

        async UniTaskVoid RunResumedAsync(SplatBatchJob job, SplatPendingGeneration pending, CancellationToken ct)
        {
            await Guard(job, async () =>
            {
                // Skips the remote wait only when the recorded download folder still exists on
                // disk; a missing folder falls back to polling the operation again.
                if (!string.IsNullOrEmpty(pending.DownloadedFolder) && Directory.Exists(pending.DownloadedFolder))
                {
                    await PublishAsync(job, pending);
                    return;
                }
                job.Set(SplatBatchStatus.Generating, "Waiting for the world…");
                SplatWorldResult world = await new SplatClient().ResumeAsync(pending.OperationId,
                    (_, message) => job.Set(SplatBatchStatus.Generating, message), ct);
                await FinishAsync(job, world, pending);
            });
        }

        static async UniTask FinishAsync(SplatBatchJob job, SplatWorldResult world, SplatPendingGeneration pending)
        {
            if (!world.Success)
            {
                // A job still generating stays pending for the next resume; a failed one is dropped.
                if (pending != null && !world.Resumable)
                    SplatPendingStore.Remove(pending.OperationId);
                job.Set(SplatBatchStatus.Failed, world.ErrorMessage);
                return;
            }
            job.Set(SplatBatchStatus.Downloading, "Downloading world…");
            string folder = await SplatWorldDownloader.DownloadAsync(world.Info);
            job.DownloadedFolder = folder;
            // A job that never got an operation id has no pending record, so it ends after the
            // download without publishing.
            if (pending == null)
            {
                job.Set(SplatBatchStatus.Done, "Downloaded to " + folder);
                return;
            }
            // Saving the folder before uploading means an interrupted upload resumes straight at
            // PublishAsync on the next run.
            pending.DownloadedFolder = folder;
            SplatPendingStore.Add(pending);
            await PublishAsync(job, pending);
        }

        static async UniTask PublishAsync(SplatBatchJob job, SplatPendingGeneration pending)
        {
            string folder = pending.DownloadedFolder;
            job.Set(SplatBatchStatus.Uploading, "Publishing to the library…");
            // Uses the prompt when no description was stored, and the current library game id when
            // the record has none.
            string prefix = await SplatLibraryUploader.UploadAsync(folder, pending.Description ?? pending.Prompt,
                pending.Keywords ?? new List<string>(), pending.ImagePath, pending.LibraryGameId ?? SplatLibraryConfig.GameId);
            // The returned prefix is written to the folder's uploaded marker before the pending
            // entry is removed. If either the upload or this write throws, the entry stays and the
            // job is published again on resume.
            File.WriteAllText(SplatWorldPaths.UploadedMarker(folder), prefix);
            SplatPendingStore.Remove(pending.OperationId);
            job.ResultFolderRef = prefix;
            job.Set(SplatBatchStatus.Done, "Published: " + prefix);
        }

        /// <summary>
        /// Catches everything so an error inside a UniTaskVoid chain ends as a Failed job.
        /// Cancellation shows "Cancelled.", and other errors also log a warning tagged with the job
        /// label.
        /// </summary>
        static async UniTask Guard(SplatBatchJob job, Func<UniTask> work)
        {
            try
            {
                await work();
            }
            catch (OperationCanceledException)
            {
                job.Set(SplatBatchStatus.Failed, "Cancelled.");
            }
            catch (Exception e)
            {
                job.Set(SplatBatchStatus.Failed, e.Message);
                Debug.LogWarning($"[SplatBatch] {job.Label}: {e}");
            }
        }
    }
}
