// Stand-in for Unity's Input System package (UnityEngine.InputSystem.LowLevel.IMECompositionString): the text an IME is composing.
namespace UnityEngine.InputSystem.LowLevel
{
    public struct IMECompositionString
    {
        private readonly string m_Characters;

        public IMECompositionString(string characters)
        {
            m_Characters = characters ?? string.Empty;
        }

        public override string ToString()
        {
            return m_Characters ?? string.Empty;
        }
    }
}
