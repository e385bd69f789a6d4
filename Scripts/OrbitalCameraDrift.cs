using Unity.Cinemachine;

/// <summary>Idle drift of the orbit camera: starts itself on the first Update and breathes until stopped.</summary>
public class OrbitalCameraDrift : CameraSystem.Internal.CameraDrift
{
    public OrbitalCameraDrift(CinemachineOrbitalFollow orbital) : base(orbital) { }

    public new void Update()
    {
        if (!IsActive) Start();
        base.Update();
    }
}
