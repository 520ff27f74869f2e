using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.Util
{
	/// <summary>
	/// Checks on the validity period of the schedulable resources.
	/// </summary>
	public static class Date
	{
		/// <summary>
		/// An open end on either side is allowed; a period that ends before it starts is not.
		/// </summary>
		public static void ValidateAgendableDates(Agendable agendable)
		{
			if (agendable.DateFrom != null && agendable.DateTo != null && agendable.DateTo < agendable.DateFrom)
			{
				throw new BusinessException(Textos.ParametrosIncorrectos);
			}
		}

		public static void ValidateAgendableQxDates(AgendableQx agendable)
		{
			if (agendable.DateFrom != null && agendable.DateTo != null && agendable.DateTo < agendable.DateFrom)
			{
				throw new BusinessException(Textos.ParametrosIncorrectos);
			}
		}
	}
}
