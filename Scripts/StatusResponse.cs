/*
 * Holds a status and a priority as plain strings, each tagged with a Description listing its
 * expected words.
 */
using PelnoRo.Core.AILib;
using UnityEngine;
using Newtonsoft.Json;
using System.ComponentModel;

public class StatusResponse
{
    [Description("Status: pending, approved, or rejected")]
    public string Status { get; set; }

    [Description("Priority: low, medium, high, or critical")]
    public string Priority { get; set; }
}
