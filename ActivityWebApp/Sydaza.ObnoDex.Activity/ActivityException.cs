/*
 * Exception type for activity errors; the nested StateNotFound builds its message by formatting
 * the missing state's id into ActivityMessages.StateNotFound.
 */
using System;
using Sydaza.ObnoDex.Runtime;

namespace Sydaza.ObnoDex.Activity
{
	[Serializable]
	public class ActivityException : Exception
	{
		public ActivityException(string message) : base(message)
		{
		}

        public class StateNotFound : ActivityException
        {
            public StateNotFound(DataId id) : base(string.Format(ActivityMessages.StateNotFound, id))
            {
            }
        }
	}
}
