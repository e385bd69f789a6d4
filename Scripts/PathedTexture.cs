using UnityEngine;

/// <summary>An image the player picked: the texture and the file it came from.</summary>
public class PathedTexture
{
    public string Path;
    public Texture2D Texture;
}
