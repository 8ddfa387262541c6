/*
 * Maps format ids to table export strategies, ignoring case and trimming surrounding spaces both
 * when registering and when looking up.
 */
using System;
using System.Collections.Generic;

namespace FenlaTix.Tools.TableExport
{
    public sealed class TableExportRegistry
    {
        private readonly Dictionary<string, ITableExportStrategy> _map =
            new Dictionary<string, ITableExportStrategy>(StringComparer.OrdinalIgnoreCase);

        public TableExportRegistry Register(ITableExportStrategy strategy)
        {
            if (strategy == null) throw new ArgumentNullException(nameof(strategy));
            if (string.IsNullOrWhiteSpace(strategy.FormatId))
                throw new ArgumentException("Strategy.FormatId não pode ser vazio.", nameof(strategy));

            // Registering an id again replaces the earlier strategy, and " PDF " and "pdf" share
            // one key.
            _map[strategy.FormatId.Trim()] = strategy;
            // Returns itself so that registrations can be chained.
            return this;
        }

        public bool TryResolve(string formatId, out ITableExportStrategy strategy)
        {
            strategy = null;
            // Null or blank ids resolve to nothing instead of throwing.
            if (string.IsNullOrWhiteSpace(formatId)) return false;
            return _map.TryGetValue(formatId.Trim(), out strategy);
        }

        public ITableExportStrategy Resolve(string formatId)
        {
            if (TryResolve(formatId, out var s)) return s;
            // The error lists every registered id to show the valid choices.
            throw new NotSupportedException($"Formato '{formatId}' não suportado. Registrados: {string.Join(", ", _map.Keys)}");
        }

        public IReadOnlyCollection<string> RegisteredFormats => _map.Keys;
    }
}
