/*
 * Turns drawing entities into quantity items by reading their attached property sets. Each entity
 * becomes one item with its handle as ID and a quantity of 1, filled from properties matched by a
 * substring of the property name. Only entities with a non-null property whose name contains Tipo
 * are kept, and the type text then decides the item's category. Numeric properties go through
 * ParseDouble, which accepts either a number or text with a comma or dot as the decimal mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using AcBase = Autodesk.AutoCAD.DatabaseServices.OpenMode;

using Autodesk.Aec.PropertyData.DatabaseServices;

using RoadMarking.Core.Models.Quantity;

namespace RoadMarking.Infrastructure.Civil3D
{
    public class CadDataReader
    {
        /// <summary>
        /// The caller's transaction must stay open for the whole call, since every object is opened
        /// for read through it. Non-entity ids are skipped, and the returned list keeps the order
        /// of the input ids.
        /// </summary>
        public List<QuantityItem> ExtractQuantities(AcDb.Transaction tr, AcDb.ObjectIdCollection objectIds)
        {
            var items = new List<QuantityItem>();
            foreach (AcDb.ObjectId objId in objectIds)
            {
                AcDb.Entity ent = tr.GetObject(objId, AcBase.ForRead) as AcDb.Entity;
                if (ent == null) continue;

                QuantityItem qItem = new QuantityItem();
                qItem.ID = objId.Handle.ToString();
                qItem.Quantidade = 1;

                AcDb.ObjectIdCollection propSetsIds = PropertyDataServices.GetPropertySets(ent);
                bool hasCaldebex = false;

                foreach (AcDb.ObjectId setId in propSetsIds)
                {
                    PropertySet ps = tr.GetObject(setId, AcBase.ForRead) as PropertySet;
                    if (ps == null) continue;

                    PropertySetDefinition def = tr.GetObject(ps.PropertySetDefinition, AcBase.ForRead) as PropertySetDefinition;

                    foreach (PropertyDefinition propDef in def.Definitions)
                    {
                        object valObj = ps.GetAt(propDef.Id);
                        if (valObj == null) continue;

                        string valStr = valObj.ToString();

                        // Map properties by name
                        if (propDef.Name.Contains("Tipo"))
                        {
                            string normalizedTipo = valStr;
                            // Both spellings, compared case-insensitively, collapse to LRE, so the
                            // item lands in the Transversal branch below just like the coded type.
                            if (normalizedTipo.Equals("Linha de Retenção", StringComparison.OrdinalIgnoreCase) || 
                                normalizedTipo.Equals("Linha de Retencao", StringComparison.OrdinalIgnoreCase))
                            {
                                normalizedTipo = "LRE";
                            }
                            qItem.Tipo = normalizedTipo;
                            hasCaldebex = true;
                        }
                        else if (propDef.Name.Contains("Material")) qItem.Material = valStr;
                        else if (propDef.Name.Contains("Comprimento")) qItem.Comprimento = ParseDouble(valObj);
                        else if (propDef.Name.Contains("Largura"))     qItem.Largura = ParseDouble(valObj);
                        else if (propDef.Name.Contains("Area"))        qItem.Area = ParseDouble(valObj);
                        else if (propDef.Name.Contains("Cadência"))    qItem.Cadencia = valStr;
                        else if (propDef.Name.Contains("Cor"))         qItem.Cor = valStr;
                        else if (propDef.Name.Contains("Situação"))    qItem.Situacao = valStr;
                        else if (propDef.Name.Contains("Tacha"))       qItem.Tacha = (valStr.ToLower() == "sim" || valStr == "1" || valStr.ToLower() == "true");
                    }
                }

                // Without a Tipo property the entity is dropped entirely, even if it carries other
                // matching properties.
                if (hasCaldebex)
                {
                    // Infer Category from Tipo
                    if (!string.IsNullOrEmpty(qItem.Tipo))
                    {
                        var tipoUpper = qItem.Tipo.ToUpper();
                        // Types starting with L are longitudinal, except LRE, LOMBADA and LDP,
                        // which fall through to the later checks; so are MCI and MFR. This test
                        // runs first, so an L-type containing ZEBRA is still longitudinal. MAC is
                        // the zebra-hatched area, and the arrows are symbols.
                        if ((tipoUpper.StartsWith("L") && !tipoUpper.StartsWith("LRE") && !tipoUpper.StartsWith("LOMBADA") && !tipoUpper.StartsWith("LDP")) || tipoUpper == "MCI" || tipoUpper == "MFR")
                        {
                            qItem.Category = QuantityCategory.Longitudinal;
                        }
                        else if (tipoUpper.Contains("ZEBRA") || tipoUpper == "MAC")
                        {
                            qItem.Category = QuantityCategory.Zebra;
                        }
                        else if (tipoUpper.Contains("R-2") || tipoUpper.Contains("SIMBOLO") || tipoUpper.Contains("SIP")
                            || tipoUpper.StartsWith("SETA") || tipoUpper.StartsWith("SIGA EM FRENTE") || tipoUpper.StartsWith("RETORNE"))
                        {
                            qItem.Category = QuantityCategory.Symbol;
                        }
                        else
                        {
                            // Example: SETA ESQUERDA is a symbol and LFO is longitudinal, while
                            // LRE fails every earlier test and ends up here as transversal.
                            qItem.Category = QuantityCategory.Transversal;
                        }
                    }

                    items.Add(qItem);
                }
            }

            return items;
        }

        /// <summary>
        /// A boxed double is returned unchanged. Anything else is turned into text, commas become
        /// dots, and the text is parsed with the invariant culture, so 2,5 yields 2.5. Null or
        /// unparseable input yields 0.
        /// </summary>
        private double ParseDouble(object val)
        {
            if (val == null) return 0;
            if (val is double d) return d;
            if (double.TryParse(val.ToString().Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double result))
                return result;
            return 0;
        }
    }
}
