namespace Gaia { 
    // Enum to decide whether PBS Sky or Synthetic Skybox would be set up for URP Day Night Scenario

    public enum URPSkyType
    {
        /// <summary>
        /// PhysicallyBased is zero, so it is the default when unset.
        /// </summary>
        PhysicallyBased,// = “URP PBS Sky”
        Skybox      // = “URP Synthetic Skybox”
    }
}
