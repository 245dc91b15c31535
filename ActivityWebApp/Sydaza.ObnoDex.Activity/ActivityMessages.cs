/*
 * Message texts for activity exceptions; entries containing {0} are format strings, such as
 * StateNotFound, which is filled with a state id.
 */
using Sydaza.ObnoDex.Runtime;

namespace Sydaza.ObnoDex.Activity
{
	internal class ActivityMessages
	{
		public const string StateAlreadyActivated = "Состояние {0} уже было активизировано.";
		public const string FinishWithActiveSubStates = "Незавершены вложенные состояния.";
        public const string EditorNotFound = "Для типа {0} нет редактора.";
        public const string ControlMemberNotFound = "Не найдено свойство {0} элемента управления.";
        public const string InvalidMember = "Invalid member";
        public const string StateNotFound = "Состояние [{0}] не найдено.";
	}
}
