/*
 * Declares attribute classes that hold metadata in public fields: role names, UI category
 * captions, UI method and edit markers, info content type, referenced class names and an
 * expiration period. Each one only stores its constructor arguments and has no further logic.
 */
using System;

namespace Sydaza.ObnoDex.Activity
{
	public class RolesAttribute : Attribute
	{
		public readonly string[] RoleNames;

		public RolesAttribute(params string[] roleNames)
		{
			RoleNames = roleNames;
		}
	}

	public class UiStateCategoryAttribute : Attribute
	{
		public string Caption;

		public UiStateCategoryAttribute(string caption)
		{
			Caption = caption;
		}

		//общие атрибуты для категорий задач
		public class Waiting : UiStateCategoryAttribute {public Waiting() : base("Ожидающие") {}}
	}

	public class UiMethodAttribute : Attribute
	{
		public string Class;

		public UiMethodAttribute(string class_)
		{
			Class = class_;
		}

		/// <summary>
		/// Without an argument, Class is the empty string rather than null.
		/// </summary>
		public UiMethodAttribute() : this(string.Empty)
		{
		}
	}

	public class UiEditAttribute : Attribute
	{
		
	}

	public class UiInfoAttribute : Attribute
	{
		/// <summary>
		/// Stays plain text when the parameterless constructor is used.
		/// </summary>
		public InfoContentType ContentType = InfoContentType.PlainText;

		public UiInfoAttribute()
		{	
		}

		public UiInfoAttribute(InfoContentType contentType)
		{
			ContentType = contentType;
		}
	}

	public class RefClassNamesAttribute : Attribute
	{
		public string[] ClassNames;

		public RefClassNamesAttribute(params string[] classNames)
		{
			ClassNames = classNames;
		}
	}

	public class ExpirationPeriodAttribute : Attribute
	{
		public TimeSpan Period;

		public ExpirationPeriodAttribute(int days, int hours, int minutes)
		{
			// Seconds are always zero. For example, (1, 2) reaches here as 1 day 2 hours 0
			// minutes, and out-of-range parts roll over, so 90 minutes becomes 1 hour 30.
			Period = new TimeSpan(days, hours, minutes, 0);
		}

		public ExpirationPeriodAttribute(int days, int hours) : this(days, hours, 0)
		{
		}

		public ExpirationPeriodAttribute(int days) : this(days, 0, 0)
		{
		}
	}
}
