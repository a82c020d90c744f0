using System;
namespace SQLite{
	[Flags]
	public enum CreateFlags
	{
		None				= 0,
		ImplicitPK			= 1,	// create a primary key for field named Id
		ImplicitIndex		= 2, 	// create an index for fields ending in Id
		/// <summary>
		/// 3 is ImplicitPK | ImplicitIndex.
		/// </summary>
		AllImplicit			= 3,	// do both above

		/// <summary>
		/// A separate bit, so it can be combined with the implicit flags.
		/// </summary>
		AutoIncPK			= 4	    // force PK field to be auto inc
	}
}
