/*
 * Lazily generates and caches one Wrapper per abstract type, using a ConcreteTypeBuilder built
 * from the factory's own type arguments.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace Sydaza.ObnoDex.Wrappers
{
	public class WrapperFactory<ConcreteObjectInterfaceType, SessionType, DataType, HelpersType>
		where ConcreteObjectInterfaceType : IObnoDexObject
		where SessionType : ObnoDexSession
	{
		//
		// public members
		//
		public Wrapper<SessionType, DataType> Get(Type abstractType)
		{

			Wrapper<SessionType, DataType> wrapper;
			// The first request for an abstract type generates a new class; later requests return
			// the cached wrapper, so each abstract type maps to one generated class per factory
			// instance.
			if (!FWrappers.TryGetValue(abstractType, out wrapper))
			{
				Type concreteType = FConcreteTypeBuilder.CreateConcreteType(abstractType);
				wrapper = new Wrapper<SessionType, DataType>(abstractType, concreteType);
				FWrappers.Add(abstractType, wrapper);
			}
			return wrapper;
		}


		//
		// @section: Fields
		//
		#region private readonly ConcreteTypeBuilder FConcreteTypeBuilder;
		private readonly ConcreteTypeBuilder FConcreteTypeBuilder = new ConcreteTypeBuilder(
			typeof(ConcreteObjectInterfaceType), typeof(SessionType), typeof(DataType), typeof(HelpersType));
		#endregion

		#region private readonly Dictionary<Type, Wrapper<SessionType, DataType>> FWrappers = new Dictionary<Type, Wrapper<SessionType,DataType>>();
		private readonly Dictionary<Type, Wrapper<SessionType, DataType>> FWrappers = new Dictionary<Type, Wrapper<SessionType,DataType>>();
		#endregion
	}
}
