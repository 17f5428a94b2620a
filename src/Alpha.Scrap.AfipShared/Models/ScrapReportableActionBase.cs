using System;

namespace Alpha.Scrap.AfipShared.Models
{
    /// <summary>Lo que se guarda y se reporta de cada intento de cierre.</summary>
    public abstract class ScrapReportableActionBase
    {
        /// <summary>
        /// ScrapDA updates match this key. LastAttempt stays null until the first Enviar.
        /// </summary>
        public int Id { get; set; }
        public AfipScrapNextAction NextAction { get; set; }
        public DateTime? LastAttempt { get; set; }
        public string ResultMessage { get; set; }
    }
}
