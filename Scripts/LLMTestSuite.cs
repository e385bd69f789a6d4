/*
 * Names the groups of LLM tests, from Core through ToolCalling.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;

public enum LLMTestSuite { Core, Threads, Validation, AIVerbs, Extensions, Concurrent, ToolCalling }
