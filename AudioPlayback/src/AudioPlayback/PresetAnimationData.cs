/*
 * Builds a fixed, process-wide list of preset animations when the type first initializes: each
 * entry pairs a localized display name, a char code used for lookup, and a factory that produces
 * the animation. All exposes that list for PresetAnimationHelper to search by char code.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace AudioPlayback
{
    public class PresetAnimationData
    {
        private readonly string _name;
        private readonly string _charCode;
        private readonly Func<IPresetAnimation> _animation;
        /// <summary>
        /// Filled only by register in the static constructor, so its order is the registration
        /// order.
        /// </summary>
        private static readonly List<PresetAnimationData> _all =
            new List<PresetAnimationData>();

        /// <summary>
        /// Display names are fetched from MessageTable once here and keep that text afterwards;
        /// lookups compare char codes exactly, so move_Bottom must be matched with that casing.
        /// </summary>
        static PresetAnimationData()
        {
            register("textPresetAnimationKenBurns2",
                "ken_burns", new global::KenBurnsAnimationProvider().AnimationFactory());
            register("textPresetAnimationMoveLeft", "move_left",
                new global::MoveAnimationProvider(0f, 0f, -1f, 0f).AnimationFactory());
            register("textPresetAnimationMoveRight", "move_right",
                new global::MoveAnimationProvider(0f, 0f, 1f, 0f).AnimationFactory());
            register("textPresetAnimationMoveTop", "move_top",
                new global::MoveAnimationProvider(0f, 0f, 0f, -1f).AnimationFactory());
            register("textPresetAnimationMoveBottom", "move_Bottom",
                new global::MoveAnimationProvider(0f, 0f, 0f, 1f).AnimationFactory());
        }

        public PresetAnimationData(string name, string char_code,
            Func<IPresetAnimation> animation)
        {
            _name = name;
            _charCode = char_code;
            _animation = animation;
        }


        public string Name
        {
            get { return _name; }
        }

        public string CharCode
        {
            get { return _charCode; }
        }

        /// <summary>
        /// Invokes the stored factory on each read and returns null when no factory was given.
        /// </summary>
        public IPresetAnimation Animation
        {
            get
            {
                Func<IPresetAnimation> factory =
                    _animation;
                return ((factory != null) ? factory() : null);
            }
        }

        /// <summary>
        /// Returns the list itself, not a copy.
        /// </summary>
        public static IEnumerable<PresetAnimationData> All
        {
            get { return _all; }
        }

        private static void register(
            string message_key, string char_code, Func<IPresetAnimation> animation)
        {
            _all.Add(
                new PresetAnimationData(MessageTable.get(message_key), char_code, animation));
        }
    }
}
