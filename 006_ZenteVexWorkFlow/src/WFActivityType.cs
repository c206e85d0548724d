/*
 * Eleven short-backed activity kinds numbered 1 to 11, from Start to Set; zero matches none.
 */
using System;

namespace ZenteVex.WorkFlow
{
	public enum WFActivityType : short
	{
        Start = 1,
        End = 2,
        Activity = 3,
        Approval = 4,
        Decision = 5,
        Notification = 6,
        And = 7,
        Xor = 8,
        Loop = 9,
        Action = 10,
        Set = 11,
    }
}
