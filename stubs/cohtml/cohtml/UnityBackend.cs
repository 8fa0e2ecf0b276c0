// Stand-in for Coherent Gameface (cohtml.UnityBackend): the C# rendering backend; it renders nothing.
namespace cohtml
{
    public class UnityBackend
    {
        public void Initialize()
        {
        }

        public void ExecuteBuffers()
        {
        }
    }
}
