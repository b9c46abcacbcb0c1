using System.Runtime.CompilerServices;

namespace Ardalis.GuardClauses;

public static class GuardClauseExtensions
{
	/// <summary>
	/// The package's OutOfRange, with the parameter name taken from the caller's expression.
	/// </summary>
	public static T OutOfRange<T>(this IGuardClause guardClause, T input, T rangeFrom, T rangeTo, [CallerArgumentExpression(nameof(input))] string? parameterName = null)
		where T : IComparable, IComparable<T>
	{
		return guardClause.OutOfRange(input, parameterName!, rangeFrom, rangeTo);
	}
}
