/*
 * Holds one batch splat job's inputs, operation id, result location and progress, and notifies
 * subscribers through Changed whenever Set updates its state.
 */
using Cysharp.Threading.Tasks;
using PelnoRo.Shared;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using TypeAliases;
using UnityEngine;
using UnityEngine.UIElements;
using static TypeAliases.Types;

namespace Splats.Internal
{
// ── Batch job records ──────────────────────────────────────────────────────────

/// <summary>One Generate-with-Image splat job: prompt + single reference image.</summary>
internal class SplatBatchJob
{
    public string        Prompt;
    public string        ImagePath;
    public List<string>  Keywords;
    public string        Model;
    public string        OperationId;
    public string        DownloadedFolder;

    public SplatBatchStatus Status;
    public string           ResultFolderRef;
    /// <summary>
    /// Reads "Queued." until the first Set call replaces it.
    /// </summary>
    public string           Detail = "Queued.";

    public event Action Changed;

    public void Set(SplatBatchStatus status, string detail)
    {
        // Both fields are written before Changed fires, so handlers see the new status and detail
        // together; direct field assignment raises no event.
        Status = status; Detail = detail; Changed?.Invoke();
    }

    /// <summary>
    /// Falls back to OperationId, then "job", when Prompt is null or whitespace; Prompt "  " with
    /// no OperationId gives "job".
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(Prompt) ? (OperationId ?? "job") : Prompt;
}

}
