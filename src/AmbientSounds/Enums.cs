using System;
using System.Linq;
using UnityEngine;

#region Trigger
namespace AmbientSounds
{
    /// <summary>
    /// ValuesOrEvents is Values | Events (2 | 1 = 3). ValuesAndEvents adds bit 4 on top, giving 7,
    /// so the two are different values.
    /// </summary>
    public enum ValuesOrEvents
    {
        ValuesAndEvents = 7,
        ValuesOrEvents = 3,
        Values = 2,
        Events = 1,
        None = 0
    }
}
#endregion

#region SoundOutput
namespace AmbientSounds
{
    /// <summary>
    /// Type for playing sound in the world
    /// </summary>
    public enum OutputType
    {
        STRAIGHT,
        LOCAL_POSITION,
        PLAYER_POSITION
    }

    /// <summary>
    /// Dimentions 
    /// </summary>
    public enum Dimentions
    {
        /// <summary>
        /// Declaration order sets the numbers: THREE is 0 and ONE is 2, not the dimension count.
        /// </summary>
        THREE,
        TWO,
        ONE,
    }
}

#endregion

#region SoundContainer
namespace AmbientSounds
{
    /// <summary>
    /// Shape of the bounding zone
    /// </summary>
    public enum Shape
    {
        RECTANGLE,
        SPHERE,
    }

    /// <summary>
    /// Evaluation types limitations
    /// </summary>
    public enum EvaluationType
    {
        ALL, // Must have all triggers
        ANY, // Needs any of the triggers
        NONE, // None of the triggers
    }

    public enum Direction
    {
        X,
        Y,
        Z
    }
}
#endregion

namespace AmbientSounds
{
    /// <summary>
    /// The low bits pick the mode (0 to 3), and REPEAT is the 0x10 bit combined by OR. For example,
    /// SQUEEZE_AND_REPEAT is 0x12. Mask with 0x0F for the mode. REPEAT alone equals ONCE | REPEAT.
    /// </summary>
    public enum SyncType
    {
        ONCE = 0x00000000,
        STRETCH = 0x00000001,
        SQUEEZE = 0x00000002,
        FIT = 0x00000003,
        // Flags
        REPEAT = 0x00000010,
        // Hybrids
        STRETCH_AND_REPEAT = STRETCH | REPEAT,
        SQUEEZE_AND_REPEAT = SQUEEZE | REPEAT,
        FIT_AND_REPEAT = FIT | REPEAT,
    }

    /// <summary>
    /// Defines what type of modification a <see cref="ClipMod"/> will apply to a clip
    /// in a SoundSetup.
    /// </summary>
    public enum ClipModType
    {
        /// <summary><see cref="ClipMod"/> will replace a <see cref="AudioClip"/> in a 
        /// <see cref="SoundSetup"/> with another.</summary>
        Replace = 0,
        /// <summary><see cref="ClipMod"/> will add a <see cref="AudioClip"/> to a 
        /// <see cref="SoundSetup"/>. Added clips will be played back alongside existing
        /// clips in the <see cref="SoundSetup"/>.</summary>
        Add = 1,
        /// <summary><see cref="ClipMod"/> will remove a <see cref="AudioClip"/> from a 
        /// <see cref="SoundSetup"/>.</summary>
        Remove = 2,
    }
}
