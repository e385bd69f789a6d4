/*
 * Assembles the full instruction text for a vision model that must pick which of five rendered
 * views shows a 3D object's forward (+Z) side, and defines the JSON reply it should give.
 * BuildPrompt creates one StringBuilder and passes it through fourteen private Append helpers in a
 * fixed order, so the section order in the text is exactly the call order. The helpers share no
 * state except that builder, and the only input is the object name passed to the header. Sections
 * refer to each other by name, such as the checklist, the Y→Z correction gate and the
 * tie-breakers, so a renamed heading or phrase has to be changed everywhere it appears.
 */
using System;
using System.Text;

public static class MeshForwardPromptBuilder
{
    public static string BuildPrompt(string objectName)
    {
        // 8192 is only the starting capacity; the builder grows if the text is longer, so adding
        // to a section never truncates the prompt.
        var sb = new StringBuilder(8192);

        // The call order is the reading order of the prompt: layout and view naming come before
        // the rules that use them, and the output format and closing reminder come last.
        AppendHeader(sb, objectName);
        AppendCompositeLayout(sb);
        AppendStrictIndexAdherence(sb);
        AppendTaskAndProcess(sb);
        AppendCandidateSetAndCompassGate(sb);
        AppendChecklistRequirement(sb);
        AppendGeneralRules(sb);
        AppendCategoryRules(sb);
        AppendExceptionsAndEdgeCases(sb);
        AppendDecisionProcedure(sb);
        AppendTieBreakers(sb);
        AppendAntiPatterns(sb);
        AppendOutputFormat(sb);
        AppendClosing(sb);

        return sb.ToString();
    }

    /// <summary>
    /// Writes the role line and a line introducing the object name. Most sections end their last
    /// line with "\n" inside AppendLine, which leaves a blank line between sections.
    /// </summary>
    private static void AppendHeader(StringBuilder sb, string objectName)
    {
        sb.AppendLine("You are determining the FORWARD orientation of a 3D object from a composite view.\n");
        // objectName is inserted verbatim at the start of the line with no escaping; a null name
        // drops out of the concatenation, leaving a line that starts with " = ".
        sb.AppendLine(objectName + " = comma-delimited description (category, name, prompt, specifier) used to infer what the object is.\n");
    }

    /// <summary>
    /// Describes the composite as four horizontal views 90° apart plus a top view. These angles and
    /// the compass mapping must match how the composite image is actually laid out; if that
    /// rendering changes, this text has to change with it or the model will map features to the
    /// wrong index.
    /// </summary>
    private static void AppendCompositeLayout(StringBuilder sb)
    {
        sb.AppendLine("COMPOSITE LAYOUT EXPLANATION:");
        sb.AppendLine("The image shows 5 views of the same object arranged horizontally:");
        sb.AppendLine("[View 0] [View 1] [View 2] [View 3] [View 4]");
        sb.AppendLine("Each view shows the object from a different angle:");
        sb.AppendLine("- View 0: Front candidate (0° rotation)");
        sb.AppendLine("- View 1: Left side (90° counter-clockwise from View 0)");
        sb.AppendLine("- View 2: Back side (180° from View 0)");
        sb.AppendLine("- View 3: Right side (270° counter-clockwise from View 0)");
        sb.AppendLine("- View 4: Top-down view (looking down from above)\n");

        sb.AppendLine("SPATIAL RELATIONSHIPS:");
        sb.AppendLine("- Views 0–3 form a complete 360° horizontal ring around the object");
        sb.AppendLine("- If you're looking at View 0, then View 1 shows what's to your left; View 2 shows what's behind; View 3 shows what's to your right");
        // Compass example: a feature at the right edge of View 4 belongs to the side seen in View
        // 1, and one at the bottom edge belongs to View 2.
        sb.AppendLine("- TOP VIEW ORIENTATION (compass): in View 4, Top=View 0 (front), Right=View 1 (left), Bottom=View 2 (back), Left=View 3 (right)");
        sb.AppendLine("- If the composite includes labels (e.g., V0–V4) in the image, treat them as authoritative anchors for view indices.\n");
    }

    /// <summary>
    /// Requires the model to cite a view index for every feature it mentions, so the chosen index
    /// in the reply rests on named evidence rather than on a renamed or reinterpreted view.
    /// </summary>
    private static void AppendStrictIndexAdherence(StringBuilder sb)
    {
        sb.AppendLine("STRICT INDEX ADHERENCE (IMPORTANT):");
        sb.AppendLine("- Never rename or reinterpret the views. Always refer to them strictly as View 0, View 1, View 2, View 3, View 4 (or V0–V4).");
        sb.AppendLine("- When you reference a visual feature (e.g., handle, emitter, decorated face), explicitly state which view index shows it.");
        sb.AppendLine("- Your selected index must be justified by features listed for that exact view in your checklist.");
        sb.AppendLine("- If you cannot tie a decision to specific view indices, lower your confidence score and reconsider.\n");
    }

    /// <summary>
    /// States the task as a choice among indices 0–4 and gives the four-step process that the later
    /// checklist, category rules and decision procedure expand on.
    /// </summary>
    private static void AppendTaskAndProcess(StringBuilder sb)
    {
        sb.AppendLine("TASK:");
        sb.AppendLine("Determine which view index (0–4) should be considered the object's FORWARD direction (+Z). Use 0-based indexing.");
        sb.AppendLine("Process:");
        sb.AppendLine("1) Classify the object’s category from name and visuals.");
        sb.AppendLine("2) Complete the feature checklist for V0–V4.");
        sb.AppendLine("3) Apply the category-specific forward rule.");
        sb.AppendLine("4) Choose the forward index and justify by referencing specific view indices.\n");
    }

    /// <summary>
    /// Limits normal answers to Views 0–3 and opens View 4 only through a gate whose two conditions
    /// must both hold. The gate and the literal phrase "Y→Z axis correction" are repeated in the
    /// exceptions, anti-patterns and output-format sections, so all copies must stay in step.
    /// </summary>
    private static void AppendCandidateSetAndCompassGate(StringBuilder sb)
    {
        sb.AppendLine("CANDIDATE SET & COMPASS GATE:");
        sb.AppendLine("- Default candidates are Views 0–3 (horizontal ring).");
        sb.AppendLine("- View 4 (top-down) is NOT a normal candidate and is used as a compass/aid.");
        sb.AppendLine("- Exception (Y→Z axis correction) is allowed ONLY when BOTH of the following are true:");
        sb.AppendLine("  • The correct decorated/presented/functional face is NOT visible in Views 0–3, AND");
        sb.AppendLine("  • The category is flat art/canvas/wall panel, OR a book/document cover authored lying flat.");
        // Ties an index of 4 to axis_correction=true, one of the fields in the JSON reply defined
        // in AppendOutputFormat.
        sb.AppendLine("- If you select View 4, you must set axis_correction=true and explicitly state: \"Y→Z axis correction\" and the category-specific reason (e.g., 'book cover only visible in V4').\n");
    }

    /// <summary>
    /// Requires a per-view feature list from V0 to V4 before the decision; the same list reappears
    /// as feature_map in the JSON output.
    /// </summary>
    private static void AppendChecklistRequirement(StringBuilder sb)
    {
        sb.AppendLine("REQUIRED FEATURE CHECKLIST (before deciding):");
        sb.AppendLine("- Briefly list what you see in each view, always using numeric labels, then decide:");
        sb.AppendLine("  • V0: <features>");
        sb.AppendLine("  • V1: <features>");
        sb.AppendLine("  • V2: <features>");
        sb.AppendLine("  • V3: <features>");
        sb.AppendLine("  • V4: <features/top compass>");
        sb.AppendLine("- Your final selection must cite the decisive view index (e.g., 'handle cutout in V3').");
        sb.AppendLine("- If the selected view lacks a unique decisive feature vs. the others, lower score and re-check alternatives.\n");
    }

    /// <summary>
    /// Fallback rules that apply when no category rule overrides them; they separate end-type
    /// forwards (prefer V0 or V2) from face-type forwards (prefer a face-on view).
    /// </summary>
    private static void AppendGeneralRules(StringBuilder sb)
    {
        sb.AppendLine("GENERAL RULES (apply unless overridden by a category rule):");
        sb.AppendLine("- FORWARD is the functional/engaging or presented side that should point outward (+Z) in-game.");
        sb.AppendLine("- Do NOT choose a thin edge if a proper face or working end exists.");
        sb.AppendLine("- A large visible area alone does NOT determine forward unless it is also the functional/presented side.");
        sb.AppendLine("- When forward is an END (emitter, barrel, blade, bit), prefer an end-on view (V0 or V2) over a side profile (V1 or V3).");
        sb.AppendLine("- When forward is a broad FACE (art, screens, flat decor), prefer a face-on view; never choose an edge for flat art.");
        sb.AppendLine("- Consider in-world placement: forward (+Z) faces the user/scene; up is +Y.\n");
    }

    /// <summary>
    /// Lists per-category forward rules that take precedence over the general rules. Each block
    /// after the first starts with "\n", so categories are separated by blank lines while the
    /// section heading stays attached to the first block.
    /// </summary>
    private static void AppendCategoryRules(StringBuilder sb)
    {
        sb.AppendLine("CATEGORY-SPECIFIC RULES (override general rules as needed):");

        sb.AppendLine("Seating (chairs/sofas/stools/benches):");
        sb.AppendLine("- Forward = seat opening (opposite backrest).");

        sb.AppendLine("\nTables / Desks / Work Surfaces:");
        sb.AppendLine("- Forward = approach/user-facing side (drawers, knee space, controls).");

        sb.AppendLine("\nDevices / Electronics (non-handheld: TVs, monitors, speakers, consoles):");
        sb.AppendLine("- Forward = screen/display/grille/control face (not plain back or sides).");

        sb.AppendLine("\nHandheld Objects (remotes, controllers, keys, guns, tools):");
        sb.AppendLine("- Dominant rule: Forward = pointing/engaging END that faces away from the user when held.");
        // Handhelds are the strictest case: an end-on view beats a side profile whenever both show
        // the working end, and View 4 is never allowed.
        sb.AppendLine("- If the working end is visible in both end-on (V0/V2) and side profile (V1/V3), end-on MUST be chosen.");
        sb.AppendLine("- Remotes: emitter/IR window end (NOT the button face).");
        sb.AppendLine("- Keys: blade/bit end (NOT the bow/handle). Prefer end-on of the bit over side profiles.");
        sb.AppendLine("- Guns/Weapons/Tools: barrel/muzzle/bit/blade (NOT the grip/handle).");
        sb.AppendLine("- Never choose View 4 for handhelds.");

        sb.AppendLine("\nBooks / Documents / Scrolls (closed):");
        sb.AppendLine("- Canonical Forward = front cover face (+Z).");
        sb.AppendLine("- If the cover is visible in V0–V3, choose that view.");
        // Books and the flat art entry below are the categories named in the View 4 gate; here
        // View 4 is allowed only when the cover appears nowhere in V0–V3.
        sb.AppendLine("- If the cover appears ONLY in V4 (book authored lying flat), choose V4 and state Y→Z axis correction for books.");
        sb.AppendLine("- Never choose spine, page edges, or back cover as forward.");

        sb.AppendLine("\nArt / Canvas / Flat Wall Decor / Plaques / Badges:");
        sb.AppendLine("- Forward = decorated/presented face from V0–V3.");
        sb.AppendLine("- Choose V4 ONLY if no decorated face appears in V0–V3, and state Y→Z axis correction for flat art.");

        sb.AppendLine("\nWall-Mounted Objects (frames, mirrors, mounted decor):");
        sb.AppendLine("- Forward = outward-facing decorated/reflective surface, opposite mounting side.");
        sb.AppendLine("- Apply the same V4 exception only if the correct face is absent in V0–V3.");

        sb.AppendLine("\nFurniture (cabinets, drawers, entertainment centers):");
        sb.AppendLine("- Forward = approach/user-facing side (handles, openings, compartments).");

        sb.AppendLine("\nContainers / Vessels (bowls, vases, baskets, crates, chests):");
        // The opening of a container counts as +Y, so forward must be an approach side among Views
        // 0–3; calling the opening forward is listed again as an anti-pattern.
        sb.AppendLine("- Forward = approach side (0–3). Opening is +Y (UP), not forward (+Z). Do not describe the opening as forward.");
        sb.AppendLine("- Select V4 only for true Y→Z correction when authored lying flat (rare).");

        sb.AppendLine("\nPlants in Vases/Planters:");
        sb.AppendLine("- Treat as vessels: Forward = approach side; opening/bloom is +Y (UP).");

        sb.AppendLine("\nElongated Natural Objects (feathers, leaves, tusks):");
        // For a symmetric elongated object this picks V1, a side view, unlike the end-on
        // preference used for handhelds.
        sb.AppendLine("- Forward = pointed tip (opposite root). Prefer a side view that clearly shows root→tip direction; if symmetric, prefer V1.\n");
    }

    /// <summary>
    /// Restates the View 4 gate together with the wording the reason must contain, and adds the
    /// taper rule for ambiguous natural objects.
    /// </summary>
    private static void AppendExceptionsAndEdgeCases(StringBuilder sb)
    {
        sb.AppendLine("EXCEPTIONS & EDGE CASES:");
        sb.AppendLine("- Y→Z Axis Correction: Allowed ONLY when the correct face is absent in V0–V3 and the category is flat art/canvas/wall panel OR a book/document cover authored flat.");
        sb.AppendLine("- If you select View 4, your reason must explicitly say: \"Y→Z axis correction\" and the category (e.g., 'book cover only visible in V4').");
        sb.AppendLine("- Ambiguous elongated natural objects: choose the direction where the tip points outward; prefer the view that best shows that taper.\n");
    }

    /// <summary>
    /// Orders the steps: category, checklist, View 4 exclusion, category rule, tie-breakers, then
    /// the reply. Step 5 refers to the Tie-Breakers section by name, which is the next section
    /// written.
    /// </summary>
    private static void AppendDecisionProcedure(StringBuilder sb)
    {
        sb.AppendLine("DECISION PROCEDURE:");
        sb.AppendLine("1) Infer category from {objectName} tokens and visuals.");
        sb.AppendLine("2) Complete the Feature Checklist (V0–V4).");
        sb.AppendLine("3) Exclude V4 unless the Y→Z correction gate applies.");
        sb.AppendLine("4) Apply the category rule and pick the best candidate (end-on for handhelds; face-on for flat items; approach side for furniture/containers).");
        sb.AppendLine("5) If multiple candidates remain, use Tie-Breakers.");
        sb.AppendLine("6) Return the index, score, and a one-sentence reason citing the specific views used.");
        // Guards against choosing View 0 merely because it is labelled the front candidate; the
        // score should drop when no checklist feature supports V0.
        sb.AppendLine("7) Anti–index-0 bias: if your only justification for choosing V0 is 'front candidate' without decisive features in the checklist, lower the score and re-check.\n");
    }

    /// <summary>
    /// Ranks TB1 to TB6 so that the first one separating the candidates decides. For example, two
    /// views that both show a handheld's working end are split by TB1 in favour of the end-on view
    /// before detail density or area are considered.
    /// </summary>
    private static void AppendTieBreakers(StringBuilder sb)
    {
        sb.AppendLine("TIE-BREAKERS (in order):");
        sb.AppendLine("TB1: Correct view type (end-on for handhelds; face-on for flat items; approach side for furniture/containers).");
        sb.AppendLine("TB2: Greater functional/decorative detail density (emitters, handles, text, art, screen).");
        sb.AppendLine("TB3: Face-on > oblique > profile > edge.");
        sb.AppendLine("TB4: Larger apparent area only if it matches the correct type above.");
        // TB5 and TB6 both fall back to View 0; step 7 of the decision procedure only lowers the
        // score in that situation, so View 0 remains a valid answer for symmetric or undecidable
        // objects.
        sb.AppendLine("TB5: If symmetric, default to View 0.");
        sb.AppendLine("TB6: If genuinely undecidable, choose View 0 and state ambiguity.\n");
    }

    /// <summary>
    /// Lists specific wrong answers, each matching a category rule above, so the model can reject
    /// them by name.
    /// </summary>
    private static void AppendAntiPatterns(StringBuilder sb)
    {
        sb.AppendLine("ANTI-PATTERNS (reject these choices):");
        sb.AppendLine("- Button face for remotes/controllers.");
        sb.AppendLine("- Bow/handle for keys.");
        sb.AppendLine("- Grip/stock for guns/weapons.");
        sb.AppendLine("- Thin edges for flat art/frames/mirrors.");
        sb.AppendLine("- Top-down (View 4) except when explicitly applying Y→Z axis correction for flat art or book covers authored flat.");
        sb.AppendLine("- Calling an opening UP (+Y) the forward (+Z) on containers/vessels.");
        sb.AppendLine("- Referencing a feature that is not actually present in the cited view index.\n");
    }

    /// <summary>
    /// Defines the reply as JSON with the keys index, score, category, axis_correction, feature_map
    /// and reason; the angle-bracket and ellipsis entries are placeholders for the model to fill,
    /// and renaming a key here changes what the model is asked to return.
    /// </summary>
    private static void AppendOutputFormat(StringBuilder sb)
    {
        sb.AppendLine("OUTPUT FORMAT (JSON):");
        sb.AppendLine("{");
        sb.AppendLine("  \"index\": <0–4>,");
        sb.AppendLine("  \"score\": <0–1>,");
        sb.AppendLine("  \"category\": \"<chosen category>\",");
        sb.AppendLine("  \"axis_correction\": <true|false>,");
        sb.AppendLine("  \"feature_map\": {");
        sb.AppendLine("    \"V0\": \"…\",");
        sb.AppendLine("    \"V1\": \"…\",");
        sb.AppendLine("    \"V2\": \"…\",");
        sb.AppendLine("    \"V3\": \"…\",");
        sb.AppendLine("    \"V4\": \"…\"");
        sb.AppendLine("  },");
        sb.AppendLine("  \"reason\": \"<one sentence tying specific views (e.g., 'handle in V3') to the category rule>\"");
        sb.AppendLine("}");
        // Repeats the View 4 rule from the gate section next to the output fields it constrains.
        sb.AppendLine("- If index == 4, you must set axis_correction=true and include the phrase \"Y→Z axis correction\" with the category-specific reason.\n");
    }

    /// <summary>
    /// Final reminder of the task. Neither line ends with an extra "\n", so the returned string
    /// ends with only the single line terminator that AppendLine adds.
    /// </summary>
    private static void AppendClosing(StringBuilder sb)
    {
        sb.AppendLine("Analyze the composite image, complete the checklist, and choose the index (0–4) that best represents the FORWARD direction (+Z).");
        sb.AppendLine("Remember: use numeric view labels (V0–V4) in your reasoning and ensure the decisive feature actually appears in the cited view.");
    }
}
