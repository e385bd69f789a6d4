// Stand-in for the Unity player's start-up: runtime-initialize methods by load type, the first scene's roots, the host console and the loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class PlayerHost
    {
        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] static methods of <paramref name="assembly"/> that have the given load type.</summary>
        public static void RunInitializeMethods(Assembly assembly, RuntimeInitializeLoadType loadType)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var t in types)
            {
                if (t.ContainsGenericParameters) continue;
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a == null || a.loadType != loadType || m.GetParameters().Length != 0) continue;
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                }
            }
        }

        /// <summary>Starts the game as the player does: initialize methods, the first scene's roots, then the loop with commands from <paramref name="input"/>.
        /// Returns the exit code given to Application.Quit.</summary>
        public static int Run(Assembly game, IEnumerable<SceneRoot> mainSceneRoots, TextReader input)
        {
            Boot(game, mainSceneRoots);
            if (input != null) HostConsole.Attach(input);
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; Application.Quit(); };
            return PlayerLoopRunner.Run();
        }

        /// <summary>Ends the process with the code once the quit sequence is done (threads the game left running do not hold it open).</summary>
        public static int Exit(int code)
        {
            Console.Out.Flush();
            Environment.Exit(code);
            return code;
        }

        /// <summary>Everything before the first frame (used by Run and by tests that then step frames themselves).</summary>
        public static List<GameObject> Boot(Assembly game, IEnumerable<SceneRoot> mainSceneRoots)
        {
            PlayerLoopRunner.BindMainThread();
            _ = Application.DataRoot;
            RunInitializeMethods(game, RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializeMethods(game, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializeMethods(game, RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializeMethods(game, RuntimeInitializeLoadType.BeforeSceneLoad);
            var roots = SceneLoader.CreateRoots(mainSceneRoots ?? Enumerable.Empty<SceneRoot>());
            SceneManager.RaiseLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
            RunInitializeMethods(game, RuntimeInitializeLoadType.AfterSceneLoad);
            return roots;
        }
    }
}
