// Namespace of the Burst-compiled side of the native binding. This code calls nothing from it;
// it is declared so that the usings in EyesPostProcessor and ImpostorPostProcessor resolve.
namespace Colossal.AssetPipeline.Native.Burst
{
}
