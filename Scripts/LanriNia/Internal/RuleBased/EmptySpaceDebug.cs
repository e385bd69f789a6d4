/*
 * Debug-only logging and step-through visualisation for the empty-space fill pass. Every method
 * returns at once when the debug option is off. Otherwise each logs to the console, draws section
 * footprints or object bounds through ShapeDebugViewer, and updates the PlacementDebugState
 * labels. It then awaits the user's advance and clears the drawn shapes. The fill pass calls
 * SectionAnalysis and DuplicationPlan once, PlacementAttempt and PlacementResult per attempt, then
 * FillComplete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Cysharp.Threading.Tasks;

namespace LanriNia.Internal.RuleBased
{
	internal static class EmptySpaceDebug
	{
		private const string Tag = "[EmptySpaceFiller]";
		/// <summary>
		/// Read from config on every access, so changing the option mid-pass affects the next call.
		/// </summary>
		private static bool active => GameConfig.Obj.DebugOpts.EmptySpaceFiller;

		public static void Log(string message)
		{
			if(active)
				Debug.Log($"{Tag} {message}");
		}

		public static async UniTask SectionAnalysis(
			List<Section> largeSections,
			float roomArea,
			float emptyArea)
		{
			// Returning before any await lets the call finish synchronously when debugging is off.
			if(!active)
				return;
			Debug.Log(
				$"{Tag} === SECTION ANALYSIS ===\n" +
					$"  Room: {roomArea:F1}m² | {largeSections.Count} fillable sections ({emptyArea:F1}m²)\n" +
					$"  Sections:\n{FormatSections(largeSections)}");
			// The 1-based numbering matches the list FormatSections writes to the log, so drawn
			// rectangles can be matched to log lines.
			for(int i = 0; i < largeSections.Count; i++)
			{
				Section section = largeSections[i];
				float sz = section.Bounds.Footprint();
				ShapeDebugViewer.LogRect(section.Bounds.FootprintRect(), 0.8f, Color.yellow.WithAlpha(0.7f),
					$"Fillable {i + 1}: {section.size.x:F1}x{section.size.z:F1} ({sz:F1}m²)");
			}
			PlacementDebugState.ResetForNewObject(
				"Section Analysis",
				$"{largeSections.Count} fillable sections");
			PlacementDebugState.StepLabel = $"{largeSections.Count} fillable sections ({emptyArea:F1}m²)";
			// Blocks until the user advances, so the drawn rectangles stay visible for inspection.
			// They are cleared only afterwards.
			await PlacementDebugState.WaitForDebugAdvanceAsync();
			ShapeDebugViewer.Clear();
		}

		public static async UniTask DuplicationPlan(
			List<PelnoRoObj> sources,
			int duplicatesToAdd,
			List<Section> largeSections,
			float emptyArea)
		{
			if(!active)
				return;
			// Select is lazy; the lines are built when string.Join consumes them in the log call
			// below.
			IEnumerable<string> sourceLines = sources.Select((s, i) =>
			{
				Vector3 sz = s.gameObject.Bounds().size;
				ObjectType type = s.AIVisualObject.ObjectType;
				int priority = type.PlacementPriority();
				return $"    [{i + 1}] {s.Name} ({type}, P{priority}) — {sz.x:F1}x{sz.z:F1}m";
			});
			Debug.Log($"{Tag} === DUPLICATION PLAN ===\n  Adding up to {duplicatesToAdd} duplicates from {sources.Count} sources into {largeSections.Count} sections ({emptyArea:F1}m²)\n  Sources:\n" + string.Join("\n", sourceLines));
			for(int i = 0; i < largeSections.Count; i++)
			{
				var sect = largeSections[i];
				ShapeDebugViewer.LogRect(sect.Bounds.FootprintRect(), 0.5f, Color.yellow.WithAlpha(0.5f), $"Target {i + 1}: {sect.size.x:F1}x{sect.size.z:F1}");
			}
			foreach(PelnoRoObj src in sources)
				ShapeDebugViewer.LogBounds(src.gameObject.Bounds(), Color.cyan.WithAlpha(0.6f), $"Source: {src.Name} ({src.AIVisualObject.ObjectType})");
			PlacementDebugState.ResetForNewObject(
				"Duplication Plan",
				$"{sources.Count} sources → {duplicatesToAdd} duplicates");
			PlacementDebugState.StepLabel = $"Plan: {duplicatesToAdd} duplicates into {largeSections.Count} sections";
			await PlacementDebugState.WaitForDebugAdvanceAsync();
			ShapeDebugViewer.Clear();
		}

		public static async UniTask PlacementAttempt(
			PelnoRoObj source,
			PelnoRoObj duplicate,
			List<Section> largeSections,
			int current,
			int total)
		{
			if(!active)
				return;
			ShapeDebugViewer.LogBounds(source.gameObject.Bounds(), Color.cyan, $"Source: {source.Name}");
			for(int i = 0; i < largeSections.Count; i++)
				ShapeDebugViewer.LogRect(largeSections[i].Bounds.FootprintRect(), 0.5f, Color.yellow.WithAlpha(0.4f), $"Target {i + 1}");
			// No ResetForNewObject here: the fill loop resets the debug state for the duplicate
			// just before this call. This method only adds the source detail and the attempt
			// counter.
			PlacementDebugState.DetailLine2 = $"From: {source.Name} ({source.AIVisualObject.ObjectType})";
			PlacementDebugState.StepLabel = $"Attempting placement [{current}/{total}]...";
			await PlacementDebugState.WaitForDebugAdvanceAsync();
			ShapeDebugViewer.Clear();
		}

		public static async UniTask PlacementResult(
			PelnoRoObj obj,
			bool success,
			string detail)
		{
			if(!active)
				return;
			if(success)
			{
				ShapeDebugViewer.LogBounds(obj.gameObject.Bounds(), Color.green, $"PLACED: {obj.Name}");
				Debug.Log($"{Tag} ✓ {obj.Name} — {detail}");
			}
			else
			{
				Debug.Log($"{Tag} ✗ {obj.Name} — {detail}");
			}
			// The same detail text goes to both the console log and the on-screen step label.
			PlacementDebugState.StepLabel = success
				? $"SUCCESS — {detail}"
				: $"FAILED — {detail}";
			await PlacementDebugState.WaitForDebugAdvanceAsync();
			ShapeDebugViewer.Clear();
		}

		public static async UniTask FillComplete(int placed, int target)
		{
			if(!active)
				return;
			Debug.Log($"{Tag} === FILL COMPLETE: {placed}/{target} duplicates placed ===");
			PlacementDebugState.ResetForNewObject(
				"Fill Complete",
				$"{placed}/{target} placed");
			// For example, placed 2 of target 3 gives "Placed 2/3 — some attempts failed". The
			// fill loop stops at its attempt cap or when no source remains, so placed can fall
			// short of target.
			PlacementDebugState.StepLabel = placed == target
				? "All duplicates placed"
				: $"Placed {placed}/{target} — some attempts failed";
			await PlacementDebugState.WaitForDebugAdvanceAsync();
			ShapeDebugViewer.Clear();
		}

		private static string FormatSections(List<Section> sections)
		{
			// Produces one indented line per section, numbered from 1, with its x and z sizes to
			// one decimal and its footprint area.
			IEnumerable<string> sectionLines = sections.Select((s, i) =>
			{
				float sz = s.Bounds.Footprint();
				return $"    [{i + 1}] {s.size.x:F1}x{s.size.z:F1}m = {sz:F1}m²";
			});
			return string.Join("\n", sectionLines);
		}
	}
}
