namespace EvvoRix
{
	/// <summary>
	/// Состояния книги (BOOKSTATES.STATE)
	/// </summary>
	public enum BS
	{
		NOTHING = 0,
		ORDER = 2,
		DELETED = 3,
		ORDER_IN_STORAGE = 6
	}

	/// <summary>
	/// Коды длительных процессов (LONGTIMEPROC.OPCODE)
	/// </summary>
	public enum LTP
	{
		RebuildDict = 1,
		RefreshAllDicts,
		RebuildAllDicts,
		BuildIdxAll
	}

	/// <summary>
	/// Тип значения KeyValue
	/// </summary>
	public enum kvType
	{
		Text
	}

	/// <summary>
	/// Операции условия запроса, в порядке QCond.sqlOp
	/// </summary>
	public enum qop
	{
		eq, gt, ge, lt, le, ne,
		beg, end, inc,
		notnull, isnull,
		notbeg, notend, notinc
	}

	/// <summary>
	/// Связки условий запроса, в порядке QCond.sqlBind: bb - "(", be - ")"
	/// </summary>
	public enum qbind
	{
		none, bb, be, and, or, andnot
	}

	/// <summary>
	/// Направление сортировки
	/// </summary>
	public enum qdir
	{
		asc, desc
	}
}
