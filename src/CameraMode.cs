/// <summary>
/// Three camera modes: static, orbiting inside, and orbiting outside.
/// </summary>
internal enum CameraMode
{
	STATIC,
	ORBIT_INSIDE,
	ORBIT_OUTSIDE
}
