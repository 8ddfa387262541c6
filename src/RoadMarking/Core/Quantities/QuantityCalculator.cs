/*
 * Merges quantity rows that agree on all eight classification fields into one row per group,
 * summing area, length and count, and returns the merged rows ordered by Tipo.
 */
using System.Collections.Generic;
using System.Linq;
using RoadMarking.Core.Models.Quantity;

namespace RoadMarking.Core.Quantities
{
    public class QuantityCalculator
    {
        // Agrupa itens por Categoria + Tipo + Cor + Material + Cadência + Situação + Tacha + Largura
        // Usamos chave composta para agrupar.
        public List<QuantityItem> AggregateItems(IEnumerable<QuantityItem> items)
        {
            var result = new List<QuantityItem>();
            
            // The key is an anonymous type, which compares member by member, so two items fall
            // into the same group only when every field matches; two null values count as a match.
            var grouped = items.GroupBy(i => new 
            {
                i.Tipo,
                i.Cor,
                i.Material,
                i.Cadencia,
                i.Situacao,
                i.Tacha,
                i.Largura,
                i.Category
            });

            foreach (var group in grouped)
            {
                // The merged row keeps the ID of the first item in its group, and the other IDs in
                // that group are discarded.
                var first = group.First();
                var agg = new QuantityItem
                {
                    ID = first.ID,
                    Category = group.Key.Category,
                    Tipo = group.Key.Tipo,
                    Cor = group.Key.Cor,
                    Material = group.Key.Material,
                    Cadencia = group.Key.Cadencia,
                    Situacao = group.Key.Situacao,
                    Tacha = group.Key.Tacha,
                    Largura = group.Key.Largura,
                    Area = group.Sum(x => x.Area),
                    Comprimento = group.Sum(x => x.Comprimento),
                    Quantidade = group.Sum(x => x.Quantidade),
                };
                result.Add(agg);
            }

            // OrderBy is a stable sort, so groups with the same Tipo stay in the order in which
            // they first appeared in the input.
            return result.OrderBy(x => x.Tipo).ToList();
        }
    }
}
