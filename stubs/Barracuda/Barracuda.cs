// Stand-in for Unity Barracuda (Unity.Barracuda): no inference here; a model is loaded and not used.
using UnityEngine;

namespace Unity.Barracuda
{
    public class NNModel : ScriptableObject { }

    public class Model { }

    public static class ModelLoader
    {
        public static Model Load(NNModel model) => new Model();
    }
}
