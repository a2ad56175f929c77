/*
 * Gives the world positions that proximity chat measures between: where the local player hears
 * from, and where a sender stands. Both are the character's own position.
 */
using UnityEngine;

namespace TextChatMod
{
    internal static class ProximityFilter
    {
        public static Vector3 GetListenerPosition(Character localCharacter)
        {
            return GetCharacterPosition(localCharacter);
        }

        public static Vector3 GetCharacterPosition(Character character)
        {
            return character.transform.position;
        }
    }
}
