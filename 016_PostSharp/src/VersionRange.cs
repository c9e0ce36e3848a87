/*
 * An inclusive version interval in which a null bound leaves that side open.
 */
using System;

internal struct VersionRange
{
	private readonly Version minimum;

	private readonly Version maximum;

	public Version GetMinimum()
	{
		return this.minimum;
	}

	public Version GetMaximum()
	{
		return this.maximum;
	}

	public VersionRange(Version minimum, Version maximum)
	{
		this.minimum = minimum;
		this.maximum = maximum;
	}

	/// <summary>
	/// Endpoints count, so 4.0–4.5 and 4.5–5.0 overlap; an open bound on either side satisfies that
	/// half of the test.
	/// </summary>
	public bool Overlaps(VersionRange other)
	{
		return (this.GetMinimum() == null || other.GetMaximum() == null || this.GetMinimum() <= other.GetMaximum()) && (this.GetMaximum() == null || other.GetMinimum() == null || this.GetMaximum() >= other.GetMinimum());
	}

	/// <summary>
	/// A null version never fits under a set maximum.
	/// </summary>
	public bool Contains(Version version)
	{
		return (this.GetMinimum() == null || this.GetMinimum() <= version) && (this.GetMaximum() == null || (version != null && version <= this.GetMaximum()));
	}
}
