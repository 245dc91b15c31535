    namespace Sydaza.ObnoDex
    {
        /// <summary>
        /// Базовый класс для обертки, 
        /// описывающей определенный объектный класс
        /// системы.
        /// </summary>
        public abstract class ObnoDexObject : IObnoDexObject
        {
            protected ObnoDexObject()
            {
            }

            /// <summary>
            /// Сессия работы с системой, через которую получен
            /// данный объект.
            /// </summary>
            public abstract ObnoDexSession Session { get; }

            /// <summary>
            /// Показывает, удален ли данный объект.
            /// </summary>
            public abstract bool Deleted { get; }

            /// <summary>
            /// Идентификатор данного объекта в системе.
            /// </summary>
            public abstract string Id { get; }

            /// <summary>
            /// Имя класса объектной системы, создавшего данный объект.
            /// </summary>
            public abstract string ClassName { get; }

            /// <summary>
            /// Содержит true, если представляемый объект имеет
            /// определенное значение.
            /// </summary>
            public bool Assigned
            {
                // Always the negation of IsNull.
                get { return !IsNull; }
            }

            /// <summary>
            /// Содержит null или значение свойства, получаемое из системы.
            /// </summary>
            public WrapperType Get<WrapperType>() where WrapperType : IObnoDexObject
            {
                // Delegates to the session, passing this object as the source.
                return Session.Get<WrapperType>(this);
            }

            /// <summary>
            /// Показывает, пустой ли объект (т.е. null).
            /// </summary>
            public abstract bool IsNull { get; }

            /// <summary>
            /// Определяет, являются ли два объекта одной сущностью.
            /// </summary>
            public static bool SameObjects(IObnoDexObject a, IObnoDexObject b)
            {
                // A null reference and an object whose IsNull is true count as the same empty
                // value.
                bool aIsNull = a == null || a.IsNull;
                bool bIsNull = b == null || b.IsNull;
                // Two empty values are the same object.
                if (aIsNull)
                {
                    if (bIsNull)
                        return true;
                }
                // One empty and one non-empty differ. Past this point both are non-null
                // references, so the member reads below are reached only on real objects.
                if (aIsNull != bIsNull)
                    return false;
                // Identity is class name plus Id, compared ordinally, so the same Id in two
                // classes counts as two objects.
                return a.ClassName == b.ClassName
                    && a.Id == b.Id;
            }

            /// <summary>
            /// Переводит данный объект в строковое представление с
            /// использованием объектно-строкового представления viewName,
            /// заведенного для объекта в метаданных ObnoDex.
            /// </summary>
            public abstract string ToString(string viewName);

            /// <summary>
            /// Удаляет данный объект из системы.
            /// </summary>
            public abstract void Delete();
        }
    }
