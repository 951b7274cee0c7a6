using System.Collections.Generic;

namespace Camera.UI
{
    /// <summary>
    /// Creates the program's services and view models from the container.
    /// </summary>
    public interface IFactory
    {
        /// <summary>
        /// Resolves <typeparamref name="T"/>; each pair gives a constructor argument by its
        /// position (Key) and its value.
        /// </summary>
        T Resolve<T>(params KeyValuePair<int, object>[] parameters);
    }
}
