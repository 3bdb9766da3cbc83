/*
 * Operation codes with fixed numeric values from 0 through 4.
 */
namespace Norvinia.Protocol;

public  enum NcOper 
	{
		REMOVE 	= 0,
		ADD 	= 1,
		FIND 	= 2,
		ADD_OPT = 3,
		CHECK_CREATE = 4,
	}
