/*
 * Builds a GameObject from a file path, either blocking or as a task.
 */
namespace ALVERIX.SolvaZo.AssetGenerator
{
    using System.Threading.Tasks;
    using UnityEngine;

    public interface IGenerator
    {
        GameObject Generate(string path);
        Task<GameObject> GenerateAsync(string path);
    }
}
