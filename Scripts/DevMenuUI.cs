/*
 * Builds a developer menu from methods marked with DevCommand attributes and offers a few such
 * commands of its own. At Start it scans loaded assemblies by reflection, recording each command's
 * method and the object to call it on. The first toggle (the button, F2 or a debug gesture) lazily
 * creates a UI Toolkit document. Each time the menu is shown it rebuilds a collapsible category
 * tree from slash-separated category paths. Clicking a command invokes it by reflection and awaits
 * any Task or UniTask it returns, logging errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AILib;
using Backend;
using Cysharp.Threading.Tasks;
using StoryGraph;
using UI.Toolkit;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Utils;
using Button = UnityEngine.UIElements.Button;

[DevCommands]
public class DevMenuUI : MonoBehaviour
{
    [Header("UI References")]
    public UnityEngine.UI.Button ToggleDevMenuButton;

    [SerializeField] private PanelSettings basePanelSettings;

    /// <summary>
    /// Set in Awake so the static Show can reach the menu; if several menus exist, the last one to
    /// wake wins.
    /// </summary>
    private static DevMenuUI instance;

    /// <summary>
    /// The document object, panel settings and visual elements stay null until EnsureDocument first
    /// runs.
    /// </summary>
    private GameObject docObject;
    private PanelSettings panelSettings;
    private VisualElement menuRoot;
    private VisualElement panelContainer;
    private ScrollView commandScroll;

    /// <summary>
    /// Tracks the shown state so that ToggleDevMenu and the close button stay in step.
    /// </summary>
    private bool menuVisible;

    /// <summary>
    /// A high sorting order draws this panel above UI Toolkit panels that use lower values.
    /// </summary>
    private const float PanelSortOrder = 32000f;

    private const float PanelWidth = 340f;

    private static readonly Color PanelBackground = new Color(0f, 0f, 0f, 0.85f);
    private static readonly Color CommandBackground = new Color(0.92f, 0.92f, 0.92f);

    /// <summary>
    /// Raised at the end of each discovery with the live command list itself rather than a copy.
    /// </summary>
    public static event Action<List<DevCommandInfo>> OnDevCommandsDiscovered;

    private void Awake()
    {
        // The gesture subscription is removed in OnDestroy so a destroyed menu is not called.
        instance = this;
        StoryGraphUI.DebugGestureEvent += this.ToggleDevMenu;

        if (ToggleDevMenuButton != null)
        {
            ToggleDevMenuButton.onClick.AddListener(delegate { ToggleDevMenu(); });

            //Increase height on mobile for better tap experience
            if (InputUtils.IsMobileOrSimulator)
            {
                var rect = ToggleDevMenuButton.GetComponent<RectTransform>();
                if (rect != null)
                {
                    // On mobile the button grows to 200 by 120 and moves 300 units down.
                    rect.sizeDelta = new Vector2(200f, 120f);
                    rect.anchoredPosition += new Vector2(0, -300f);
                }
            }
        }
    }

    private void Start()
    {
        // Runs in Start rather than Awake, so the scan happens before the menu can first be
        // opened.
        DiscoverDevCommands();
    }

    private void OnDestroy()
    {
        StoryGraphUI.DebugGestureEvent -= this.ToggleDevMenu;
        if (panelSettings != null)
        {
            // Destroys the runtime PanelSettings created in EnsureDocument, not the serialized
            // asset.
            Destroy(panelSettings);
        }
    }

    private void Update()
    {
        // This runs every frame, so the button follows the DevMode flag (or the mute-toggle unlock)
        // at runtime. It assumes the button is assigned.
        bool devMode = GameConfig.Obj.DevMode || UI.Dialogs.Internal.DevModeUnlockTracker.DevModeUnlocked;
        ToggleDevMenuButton.gameObject.SetActive(devMode);

        //Hot Key Debug
        if (Input.GetKeyDown(KeyCode.F2) && devMode)
            ToggleDevMenu();
    }

    /// <summary>
    /// Filled by DiscoverDevCommands; RebuildMenuUI reads it each time the menu opens.
    /// </summary>
    private readonly List<DevCommandInfo> devCommands = new List<DevCommandInfo>();
    /// <summary>
    /// Keyed by a category's full path; it outlives menu rebuilds, so open categories stay open
    /// after closing and reopening.
    /// </summary>
    private readonly Dictionary<string, bool> categoryExpanded = new Dictionary<string, bool>();

    private void DiscoverDevCommands()
    {
        devCommands.Clear();
        
        // Skips assemblies whose full name starts with Unity, System, Mono or mscorlib, narrowing
        // the type scan.
        var assemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.FullName.StartsWith("Unity") && 
                       !a.FullName.StartsWith("System") && 
                       !a.FullName.StartsWith("Mono") &&
                       !a.FullName.StartsWith("mscorlib"));
        
        foreach (var assembly in assemblies)
        {
            // If GetTypes or instance resolution throws, the rest of that assembly is skipped with
            // a warning and the scan goes on with the next assembly.
            try
            {
                var typesWithClassAttribute = assembly.GetTypes()
                    .Where(t => t.GetCustomAttribute<DevCommandsAttribute>() != null);
                
                foreach (var classType in typesWithClassAttribute)
                {
                    var methodsWithAttribute = classType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                        .Where(m => m.GetCustomAttribute<DevCommandAttribute>() != null)
                        .ToList();
                    
                    // One target object is resolved per class and shared by all of that class's
                    // instance commands; the local name shadows the static field.
                    object instance = ResolveInstance(classType, methodsWithAttribute);

                    foreach (var method in methodsWithAttribute)
                    {
                        var attribute = method.GetCustomAttribute<DevCommandAttribute>();
                        // Missing attribute values fall back: name to the method name, category to
                        // General, description to Class.Method, priority to 0.
                        var name = attribute.DisplayName ?? method.Name;
                        var category = attribute.Category ?? "General";
                        var description = attribute.Description ?? $"{classType.Name}.{method.Name}";

                        devCommands.Add(new DevCommandInfo
                        {
                            name = name,
                            category = category,
                            description = description,
                            categoryPriority = attribute.CategoryPriority ?? 0,
                            method = method,
                            instance = method.IsStatic ? null : instance
                        });
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Error scanning assembly {assembly.FullName} for dev commands: {e.Message}");
            }
        }
        OnDevCommandsDiscovered?.Invoke(devCommands);
    }

    /// <summary>
    /// Picks a target for a class's instance commands: null if all are static, otherwise the value
    /// of a public static Obj property, then an existing scene object for MonoBehaviours, and
    /// finally a new instance made by the parameterless constructor.
    /// </summary>
    private static object ResolveInstance(Type classType, List<MethodInfo> methods)
    {
        if (!methods.Any(m => !m.IsStatic))
        {
            return null;
        }

        PropertyInfo instanceProperty = classType.GetProperty("Obj", BindingFlags.Public | BindingFlags.Static);
        if (instanceProperty != null)
        {
            return instanceProperty.GetValue(null);
        }

        if (classType.IsSubclassOf(typeof(MonoBehaviour)))
        {
            return FindObjectOfType(classType);
        }

        return Activator.CreateInstance(classType);
    }

    // ── UI Toolkit scaffolding ──────────────────────────────────────────────

    private void EnsureDocument()
    {
        // Builds the document only once; later calls return at once.
        if (docObject != null) return;

        docObject = new GameObject("DevMenuUIDocument");
        docObject.transform.SetParent(transform, false);

        var document = docObject.AddComponent<UIDocument>();
        if (basePanelSettings == null)
            Debug.LogWarning("[DevMenuUI] basePanelSettings not assigned in prefab — menu will render unstyled.");
        // Copies the assigned settings with Instantiate so the changes below touch only the
        // runtime copy.
        panelSettings = basePanelSettings != null
            ? Instantiate(basePanelSettings)
            : ScriptableObject.CreateInstance<PanelSettings>();
        panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
        panelSettings.referenceResolution = new Vector2Int(1920, 1080);
        // A match of 0.5 blends width and height equally when scaling from the 1920 by 1080
        // reference.
        panelSettings.match = 0.5f;
        panelSettings.sortingOrder = PanelSortOrder;
        // Not clearing keeps whatever was drawn beneath this panel visible.
        panelSettings.clearColor = false;
        document.panelSettings = panelSettings;

        menuRoot = document.rootVisualElement;
        // The full-screen root ignores picking, so only the panel itself takes pointer input.
        menuRoot.pickingMode = PickingMode.Ignore;
        menuRoot.style.flexGrow = 1;
        menuRoot.style.flexDirection = FlexDirection.Row;
        // A row laid out toward the end and aligned at the start puts the panel in the top-right
        // corner.
        menuRoot.style.justifyContent = Justify.FlexEnd;
        menuRoot.style.alignItems = Align.FlexStart;
        // Starts hidden; SetMenuVisible switches display.
        menuRoot.style.display = DisplayStyle.None;

        panelContainer = new VisualElement();
        panelContainer.style.width = PanelWidth;
        panelContainer.style.maxHeight = Length.Percent(92f);
        panelContainer.style.marginTop = 8f;
        panelContainer.style.marginRight = 8f;
        panelContainer.style.paddingTop = 6;
        panelContainer.style.paddingBottom = 6;
        panelContainer.style.paddingLeft = 6;
        panelContainer.style.paddingRight = 6;
        panelContainer.style.backgroundColor = PanelBackground;
        SetBorderRadius(panelContainer, 8f);
        panelContainer.style.flexDirection = FlexDirection.Column;
        menuRoot.Add(panelContainer);

        var titleRow = new VisualElement();
        titleRow.style.flexDirection = FlexDirection.Row;
        titleRow.style.alignItems = Align.Center;
        titleRow.style.marginBottom = 6;
        var titleLabel = new Label("Dev Menu");
        titleLabel.style.flexGrow = 1;
        titleLabel.style.color = Color.white;
        titleLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        titleLabel.style.fontSize = 18;
        titleRow.Add(titleLabel);
        // Goes through SetMenuVisible rather than hiding the root directly, so menuVisible stays
        // correct for the next toggle.
        var closeButton = new Button(() => SetMenuVisible(false));
        closeButton.text = "✕";
        closeButton.style.width = 26;
        closeButton.style.height = 26;
        closeButton.style.marginLeft = 4;
        titleRow.Add(closeButton);
        panelContainer.Add(titleRow);

        commandScroll = new ScrollView(ScrollViewMode.Vertical);
        commandScroll.style.flexGrow = 1;
        panelContainer.Add(commandScroll);

        SafeAreaUIToolkit.Monitor(panelContainer, 0.75f);
    }

    /// <summary>
    /// Rebuilds the whole tree from devCommands on every open; each command walks its category
    /// path, creating nodes as needed, and is added to the last node.
    /// </summary>
    private void RebuildMenuUI()
    {
        commandScroll.Clear();

        var root = new CategoryNode { Name = "" };
        foreach (var cmd in devCommands)
        {
            var parts = (cmd.category ?? "General").Split('/');
            var node = root;
            for (var i = 0; i < parts.Length; i++)
            {
                // Children are keyed by the trimmed segment, while FullPath joins the untrimmed
                // segments.
                var part = parts[i].Trim();
                if (!node.Children.TryGetValue(part, out var child))
                {
                    // For "Debug/Monitoring", the first segment gets FullPath "Debug" and the
                    // second "Debug/Monitoring".
                    child = new CategoryNode { Name = part, FullPath = string.Join("/", parts, 0, i + 1) };
                    node.Children[part] = child;
                }

                // Each node on a command's path takes the highest priority among commands beneath
                // it: a priority-50 command in "Debug/Monitoring" sets both "Debug" and
                // "Monitoring" to 50.
                child.Priority = Math.Max(child.Priority, cmd.categoryPriority);
                node = child;
            }

            node.Commands.Add(cmd);
        }

        // Lower priority values sort first, and ties sort by name.
        foreach (var child in root.Children.Values.OrderBy(n => n.Priority).ThenBy(n => n.Name))
        {
            RenderCategoryNode(child, 0, commandScroll);
        }
    }

    /// <summary>
    /// Renders one header button, then a container holding the node's commands and, recursively,
    /// its child categories, indented 12 units per depth.
    /// </summary>
    private void RenderCategoryNode(CategoryNode node, int depth, VisualElement parent)
    {
        var path = node.FullPath;
        // New categories start collapsed.
        if (!categoryExpanded.ContainsKey(path)) categoryExpanded[path] = false;
        var hasContent = node.Commands.Count > 0 || node.Children.Count > 0;

        var header = new Button { text = HeaderLabel(node) };
        header.style.unityTextAlign = TextAnchor.MiddleLeft;
        header.style.unityFontStyleAndWeight = FontStyle.Bold;
        header.style.marginTop = 1;
        header.style.marginBottom = 0;
        header.style.marginLeft = depth * 12;
        // Shades headers from white at depth 0 toward light gray, reaching it at depth 3; depth 1
        // is one third of the way.
        header.style.backgroundColor = Color.Lerp(Color.white, new Color(0.78f, 0.78f, 0.78f), Mathf.Clamp01(depth / 3f));
        header.style.color = Color.black;
        parent.Add(header);

        var childContainer = new VisualElement();
        // The container is always built and only hidden, so expanding just switches display with
        // no rebuild.
        childContainer.style.display = categoryExpanded[path] ? DisplayStyle.Flex : DisplayStyle.None;
        parent.Add(childContainer);

        if (hasContent)
        {
            // The handler updates stored state, arrow and visibility together, so they stay in
            // sync.
            header.clicked += () =>
            {
                categoryExpanded[path] = !categoryExpanded[path];
                header.text = HeaderLabel(node);
                childContainer.style.display = categoryExpanded[path] ? DisplayStyle.Flex : DisplayStyle.None;
            };
        }

        foreach (var command in node.Commands.OrderBy(c => c.name))
        {
            // Each button captures its own command for its click handler.
            var localCommand = command;
            var button = new Button(() => ExecuteDevCommand(localCommand)) { text = command.name };
            button.style.unityTextAlign = TextAnchor.MiddleLeft;
            button.style.marginTop = 1;
            button.style.marginBottom = 0;
            // Commands indent one level deeper than their category header.
            button.style.marginLeft = (depth + 1) * 12;
            button.style.backgroundColor = CommandBackground;
            button.style.color = Color.black;
            childContainer.Add(button);
        }

        foreach (var child in node.Children.Values.OrderBy(n => n.Priority).ThenBy(n => n.Name))
        {
            RenderCategoryNode(child, depth + 1, childContainer);
        }
    }

    /// <summary>
    /// Shows a down arrow when expanded and a right arrow when collapsed or not yet recorded.
    /// </summary>
    private string HeaderLabel(CategoryNode node) =>
        (categoryExpanded.GetValueOrDefault(node.FullPath) ? "▼" : "►") + " " + node.Name;

    private static void SetBorderRadius(VisualElement e, float r)
    {
        e.style.borderTopLeftRadius = r;
        e.style.borderTopRightRadius = r;
        e.style.borderBottomLeftRadius = r;
        e.style.borderBottomRightRadius = r;
    }

    private void SetMenuVisible(bool visible)
    {
        menuVisible = visible;
        // Only showing rebuilds; hiding leaves the existing elements in place.
        if (visible) RebuildMenuUI();
        menuRoot.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public void ToggleDevMenu()
    {
        // Must run before SetMenuVisible, which uses menuRoot and, on show, commandScroll.
        EnsureDocument();
        SetMenuVisible(!menuVisible);
    }

    public static void Show()
    {
        // Does nothing if no menu has woken yet.
        instance?.ToggleDevMenu();
    }

    // =========================================================
    //  EXECUTION
    // =========================================================

    private async void ExecuteDevCommand(DevCommandInfo command)
    {
        try
        {
            Debug.Log($"Executing dev command: {command.name}");

            // Invoked with no arguments, so commands must take no parameters; a mismatch throws
            // and is logged by the general catch.
            var result = command.method.Invoke(command.instance, null);

            // Awaiting a returned Task or UniTask lets failures inside it reach the catches below;
            // async void commands return null, so this method sees nothing after their first
            // await.
            if (result is Task task)
                await task;
            else if (result is UniTask uniTask)
                await uniTask;
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            Debug.LogError($"Error executing dev command '{command.name}': {e.InnerException}");
        }
        catch (Exception e)
        {
            Debug.LogError($"Error executing dev command '{command.name}': {e}");
        }
    }

    [DevCommand("Nuke Memory", "Danger", null, 100)]
    private async void NukeMemory()
    {
        // Wipes nothing unless the user confirms the popup.
        if (!await PopupUI.YesNo(
            "Are you sure you want to delete all PlayerPrefs data and close the application? This cannot be undone.",
            "Confirm Delete All Data"))
        {
            return;
        }

        new PlayerInformation().Clear();
        PlayerPrefs.DeleteAll();
        // Saving after DeleteAll flushes the deletion to storage before the application quits.
        PlayerPrefs.Save();
        UnityUtils.QuitApplication();
    }

    [DevCommand("Play Cutscene", "Game/Gameplay")]
    private async void Play()
    {
        var gameDef = AIGameDefinition.CurrentGame;

        // Gathers every cutscene event from all of the game's event lists, keeping its step and
        // position in that list.
        var cutsceneEvents = AIGameEventUtils.AllEventLists(gameDef)
            .SelectMany(el => el.Item1
                .Select((evt, i) => (Event: evt, Step: el.Item2, Index: i))
                .Where(e => e.Event.EventType == AIGameEventType.Cutscene))
            .ToList();

        if (cutsceneEvents.Count == 0)
            return;

        var displayNames = cutsceneEvents.Select(x =>
        {
            var evt = x.Event;
            int stepIndex = -1;
            // The id joins step and index, so index 2 in step "intro" gives "intro_2"; the same
            // form is used below when playing.
            var stepEventId = $"{x.Step}_{x.Index}";
            var renderedState = CutsceneManager.IsRendered(CutsceneContextExtensions.ToCutsceneContext(evt, null, stepIndex, null, stepEventId))
                ? "Rendered" : "Not Rendered";
            // Each label also reports whether the cutscene has already been rendered.
            return $"{x.Step} event {x.Index} ({renderedState})";
        }).ToList();

        var selection = await PopupUI.GetDropdownSelection("Select a cutscene to play:", "Play Cutscene", displayNames, "Cutscene:", 0);
        if (string.IsNullOrEmpty(selection)) return;

        // The chosen label is mapped back to its event by its position in displayNames.
        var selectedEvent = cutsceneEvents[displayNames.IndexOf(selection)].Event;
        int stepIndex1 = -1;
        var selectedStepId = $"{cutsceneEvents[displayNames.IndexOf(selection)].Step}_{cutsceneEvents[displayNames.IndexOf(selection)].Index}";
        // Playback is started without awaiting it, so the command returns right away.
        CutsceneManager.Play(CutsceneContextExtensions.ToCutsceneContext(selectedEvent, null, stepIndex1, null, selectedStepId)).Forget();
    }

    [DevCommand("Toggle Task Monitor", "Debug/Monitoring", null, 50)]
    private void ToggleTaskMonitor()
    {
        // Only flips the flag; OnGUI reads it each frame to draw or skip the monitor.
        showTaskMonitor = !showTaskMonitor;
    }

    /// <summary>
    /// Static, so the flag is shared by every DevMenuUI.
    /// </summary>
    private static bool showTaskMonitor = false;

    [DevCommand("Toggle Verbose Tracking", "Debug/Monitoring", null, 50)]
    private static void ToggleVerbose() => UniTaskMonitor.VerboseAll = !UniTaskMonitor.VerboseAll;

    private string taskMonitorText = "";
    private float taskMonitorLastUpdate = 0f;

    /// <summary>
    /// Draws the task monitor with the immediate-mode GUI on top of the scene while the flag is
    /// set.
    /// </summary>
    private void OnGUI()
    {
        if (!showTaskMonitor) return;

        // Refreshes the summary at most every half second; unscaled time keeps it refreshing while
        // the game is paused.
        if (Time.unscaledTime - taskMonitorLastUpdate > 0.5f)
        {
            taskMonitorText = $"Active Tasks: {UniTaskMonitor.ActiveCount}\n\n" + UniTaskMonitor.GetActiveSummary();
            taskMonitorLastUpdate = Time.unscaledTime;
        }

        // The box keeps a 20-unit margin and caps at 600 by 500: a 1920 by 1080 screen gets 600 by
        // 500, a 400 by 300 screen gets 360 by 260.
        int width = Mathf.Min(Screen.width - 40, 600);
        int height = Mathf.Min(Screen.height - 40, 500);
        var rect = new Rect(20, 20, width, height);

        GUI.Box(rect, "");
        GUI.Box(rect, "");
        GUI.Label(new Rect(rect.x + 10, rect.y + 6, width - 60, 24), $"<b>Task Monitor</b>");
        if (GUI.Button(new Rect(rect.xMax - 30, rect.y + 6, 24, 24), "X"))
        {
            // The X button clears the same flag the menu command toggles.
            showTaskMonitor = false;
        }

        GUI.Label(new Rect(rect.x + 10, rect.y + 34, width - 20, height - 44), taskMonitorText);
    }

    [DevCommand("Copy Game ID", "Game/Save", null, 0)]
    private void CopyGameId()
    {
        var gameId = AIGameDefinition.CurrentGameId;
        // Leaves the clipboard unchanged when no game is loaded.
        if (string.IsNullOrEmpty(gameId))
        {
            Debug.LogWarning("[DevMenu] No game currently loaded");
            return;
        }

        GUIUtility.systemCopyBuffer = gameId;
        Debug.Log($"[DevMenu] Copied game ID to clipboard: {gameId}");
    }

    [DevCommand("Load Game by ID", "Game/Save", null, 0)]
    private async void LoadGameById()
    {
        var input = await PopupUI.GetInputText("Enter game ID (e.g. game-7DF07C or just 7DF07C):", "Load Game by ID");
        if (string.IsNullOrWhiteSpace(input)) return;

        // Adds the prefix when missing, so "7DF07C" and "game-7DF07C" both become "game-7DF07C".
        var gameId = input.Trim().StartsWith("game-") ? input.Trim() : $"game-{input.Trim()}";
        Debug.Log($"[DevMenu] Loading game: {gameId}");

        var gameDef = await GamePersistenceClient.LoadGameDefinition(gameId);
        // A null result is shown to the user as an error popup rather than only logged.
        if (gameDef == null)
        {
            await PopupUI.PopupOk($"Failed to load game: {gameId}", "Error");
            return;
        }

        Debug.Log($"[DevMenu] Successfully loaded game: {gameDef.StoryBrief?.StoryTitle ?? "Unknown"}");
        SaveGameManager.PlayGame(gameDef);
    }

    [DevCommand("Force Ending", "Game/Gameplay")]
    private async void ForceEnding()
    {
        var gameDef = AIGameDefinition.CurrentGame;
        if (gameDef == null)
        {
            Debug.LogError("[DevMenu] No game loaded");
            return;
        }

        var endings = EndingUtils.GetOrderedEndings(gameDef);
        if (endings.Count == 0)
        {
            UIInterface.CreateFloatingText?.Invoke("No endings in this game", new Vector2(Screen.width * 0.5f, Screen.height * 0.6f), 0f, true, 2f);
            return;
        }

        // Options are numbered from 1 and marked [DONE] for endings already complete; the title
        // falls back to the step name, then to "Ending N".
        List<string> options = endings.Select((s, i) =>
        {
            var title = s.Ending?.EndingTitle ?? s.Name ?? $"Ending {i + 1}";
            var alreadyComplete = s.Complete ? " [DONE]" : "";
            return $"{i + 1}. {title}{alreadyComplete}";
        }).ToList();

        var selection = await UIInterface.PopupDropdown.Invoke("Select an ending to force:", "Force Ending", options, "Ending:", 0);
        if (string.IsNullOrEmpty(selection)) return;

        // The chosen label is mapped back to its ending by its position in options.
        var selectedIdx = options.IndexOf(selection);
        var selectedStep = endings[selectedIdx];

        Debug.Log($"<color=magenta>FORCE ENDING:</color> {selectedStep.Name} (alreadyComplete={selectedStep.Complete})");

        var allEndings = endings;
        var endingIndex = EndingUtils.GetEndingIndex(gameDef, selectedStep);
        var forceEndingTitle = selectedStep.Ending?.EndingTitle ?? selectedStep.Name ?? string.Empty;
        var forceStoryTitle = gameDef.StoryBrief?.StoryTitle ?? string.Empty;
        var forceGameId = AIGameDefinition.CurrentGameId;
        var forceBonus = selectedStep.Ending?.DreamScoreBonus ?? 0;
        Debug.Log($"[Endings/ForceEnding] gameId='{forceGameId}' endingIndex={endingIndex} title='{forceEndingTitle}' total={allEndings.Count} dreamScoreBonus={forceBonus}");
        // The ending is recorded only with a valid index and a set game id; the record's index is
        // 1-based, so endingIndex 0 is sent as 1.
        if (endingIndex >= 0 && forceGameId.IsSet())
        {
            try
            {
                await PlayerEndingsClient.RecordEnding(forceGameId, endingIndex + 1, forceEndingTitle, allEndings.Count, forceStoryTitle, forceBonus);
                Debug.Log($"[Endings/ForceEnding] RecordEnding success");
            }
            catch (Exception e)
            {
                // A failed record is logged, and the ending is still forced below.
                Debug.LogError($"[Endings/ForceEnding] RecordEnding FAILED: {e.Message}\n{e}");
            }
        }
        else
        {
            Debug.LogWarning($"[Endings/ForceEnding] Skipped record — invalid gameId or endingIndex");
        }

        // An ending that is already complete only fires the completion event; any other is
        // completed as a step, which is awaited.
        if (selectedStep.Complete)
        {
            GameFlow.TriggerGameCompletionEvent();
            return;
        }
        await StepCompleter.Complete(selectedStep, true);
    }

    /// <summary>
    /// Describes one discovered command; instance is null for static methods.
    /// </summary>
    public struct DevCommandInfo
    {
        public string name;
        public string category;
        public string description;
        public int categoryPriority;
        public MethodInfo method;
        public object instance;
    }

    /// <summary>
    /// A node of the category tree; Priority is the highest priority of any command beneath it, and
    /// Children are keyed by trimmed segment name.
    /// </summary>
    private class CategoryNode
    {
        public string Name;
        public string FullPath;
        public int Priority;
        public readonly Dictionary<string, CategoryNode> Children = new Dictionary<string, CategoryNode>();
        public readonly List<DevCommandInfo> Commands = new List<DevCommandInfo>();
    }
}
