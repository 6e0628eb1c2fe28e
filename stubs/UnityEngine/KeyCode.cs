// Stand-in for Unity's KeyCode: the keys the code names, with Unity's numbers.
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Tab = 9, Return = 13, Escape = 27, Alpha1 = 49, E = 101, F = 102, Q = 113, KeypadEnter = 271,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
    }
}
