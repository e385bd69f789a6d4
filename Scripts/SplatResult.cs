/*
 * Immutable success-or-failure value: Ok carries a world folder with a null error, while Fail
 * carries an error with a null folder.
 */
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelnoRo.Models;
using PelnoRo;

public readonly struct SplatResult
{
    public readonly bool Success;
    public readonly string WorldFolder;
    public readonly string Error;

    /// <summary>
    /// Private, so callers must use Ok or Fail.
    /// </summary>
    private SplatResult(bool success, string worldFolder, string error)
    {
        Success = success;
        WorldFolder = worldFolder;
        Error = error;
    }

    public static SplatResult Ok(string worldFolder) => new SplatResult(true, worldFolder, null);
    public static SplatResult Fail(string error) => new SplatResult(false, null, error);
}
