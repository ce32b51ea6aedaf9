namespace lorrira.Utils.DependencyInjection;

public enum InstanceScope
{
	/// <summary>The registered object is handed out for the whole run of the application.</summary>
	SingleInstancePerApplication
}
