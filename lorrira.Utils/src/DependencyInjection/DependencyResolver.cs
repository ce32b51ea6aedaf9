namespace lorrira.Utils.DependencyInjection;

/// <summary>
/// Application-wide map from a type to the object registered for it.
/// </summary>
public sealed class DependencyResolver
{
	private readonly object registrationLock = new();
	private readonly Dictionary<Type, object> instances = new();

	private DependencyResolver()
	{
	}

	public static DependencyResolver Instance { get; } = new();

	/// <summary>
	/// Registers instance for type; a later registration of the same type replaces it.
	/// </summary>
	public void RegisterObject(Type type, object instance, InstanceScope scope)
	{
		lock (registrationLock)
			instances[type] = instance;
	}

	/// <summary>
	/// Returns the object registered for T; throws if nothing is registered for it.
	/// </summary>
	public T? Resolve<T>()
	{
		lock (registrationLock)
		{
			if (instances.TryGetValue(typeof(T), out object? instance))
				return (T)instance;
		}
		throw new InvalidOperationException($"No object registered for type '{typeof(T).FullName}'.");
	}
}
