/*
 * Callers check InvokeRequired first, then run delegates through Invoke, which returns results.
 */
using System;

namespace lorrira.Utils.UI;

public interface IInvokeable
{
	bool InvokeRequired { get; }

	object Invoke(Delegate method);
	object Invoke(Delegate method, params object[] args);
}
