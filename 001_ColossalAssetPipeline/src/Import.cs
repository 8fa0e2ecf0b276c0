// The namespace HashUtils.cs names in a using; it holds no types.
namespace Colossal.AssetPipeline.Import
{
}
