/*
 * Describes a feature type as a JSON document and derives variant feature types from it. transmog
 * and its by-name and by-id wrappers clone the type and overlay one form flavour, keeping only the
 * fields that flavour lists and swapping in its visibility rules. transmogForCalulcation cuts a
 * clone down to one calculated field plus every field its calculation reads, which
 * getFieldsForCalculation finds by walking the operand tree. extractFlavour works the other way,
 * turning a feature type's fields and visibility rules into a flavour. Each derivation starts from
 * this.Clone() and needs Fields, Rules and Flavours to be non-null.
 */
using lorledex.entities.Extensions;
using System.Linq;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class FeatureType
    {
        [JsonPropertyName("_id")]
        public string Id { get; set; }

        [JsonPropertyName("_created")]
        public DateTime? Created { get; set; }

        /// <summary>
        /// WhenWritingNull drops the key from the JSON when the value is null, whereas Created and
        /// CreatedBy are written out as null.
        /// </summary>
        [JsonPropertyName("_modified")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DateTime? Modified { get; set; }

        [JsonPropertyName("_created_by")]
        public string CreatedBy { get; set; }

        [JsonPropertyName("_modified_by")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ModifiedBy { get; set; }

        [JsonPropertyName("alias")]
        public string Alias { get; set; }

        [JsonPropertyName("description")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Description { get; set; }

        [JsonPropertyName("fields")]
        public List<Field> Fields { get; set; }

        [JsonPropertyName("rules")]
        public List<FieldRule> Rules { get; set; }

        /// <summary>
        /// Nested feature types of this same class; a null list omits the key.
        /// </summary>
        [JsonPropertyName("sub_forms")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<FeatureType> SubForms { get; set; }

        [JsonPropertyName("default_profile_rules")]
        public ProfileRule DefaultProfileRules { get; set; }
        [JsonPropertyName("style_sheet")]
        public StyleSheet StyleSheet { get; set; }
        [JsonPropertyName("allowed_geometry_types")]
        public List<string> AllowedGeometryTypes { get; set; }
        [JsonPropertyName("labels_allowed")]
        public bool? CanUseLabels { get; set; }

        [JsonPropertyName("label_fields")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string> LabelFields { get; set; }

        [JsonPropertyName("default_map_settings")]
        public MapSettings DefaultMapSettings { get; set; }

        [JsonPropertyName("bounds")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public MapBounds Bounds { get; set; }
        [JsonPropertyName("parent_feature_type_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ParentFeatureTypeId { get; set; }

        /// <summary>
        /// Searched by FlavourName in transmogByName and extractFlavour and by Id in transmogById;
        /// on duplicates the first match wins.
        /// </summary>
        [JsonPropertyName("form_flavours")]
        public List<FormFlavour> Flavours { get; set; }

        [JsonPropertyName("style_flavours")]
        public FeatureTypeStyleFlavours StyleFlavours { get; set; }

        [JsonPropertyName("link_rules")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<LinkRule> LinkRules { get; set; }
        [JsonPropertyName("snap_to_none")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? SnapToNone { get; set; }

        [JsonPropertyName("snap_rules")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<TopologyRule> SnapRules { get; set; }

        [JsonPropertyName("move_rules")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<TopologyRule> MoveRules { get; set; }
        [JsonPropertyName("form_view_order")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? FormViewOrder { get; set; }

        /// <summary>
        /// Returns null when no flavour has exactly this name (string Equals is case-sensitive);
        /// otherwise applies the first match through transmog.
        /// </summary>
        public FeatureType transmogByName(string flavourName)
        {
            if (Flavours.Any(f => f.FlavourName.Equals(flavourName)))
            {
                FormFlavour flavor = Flavours.First(f => f.FlavourName.Equals(flavourName));
                return transmog(flavor);
            }
            else return null;
        }

        /// <summary>
        /// Same as transmogByName, but matches on the flavour's Id.
        /// </summary>
        public FeatureType transmogById(string flavourId)
        {
            if (Flavours.Any(f => f.Id.Equals(flavourId)))
            {
                FormFlavour flavor = Flavours.First(f => f.Id.Equals(flavourId));
                return transmog(flavor);
            }
            else return null;
        }

        /// <summary>
        /// The result takes the flavour's id, audit fields and alias. Example: type fields A, B, C
        /// and flavour fields C, A, D give result fields C then A, carrying the flavour's labels,
        /// constraints and defaults; B is dropped because the flavour omits it, and D because the
        /// type has no such field.
        /// </summary>
        public FeatureType transmog(FormFlavour flavour)
        {
            FeatureType newType = this.Clone();
            newType.Id = flavour.Id;
            newType.Created = flavour.Created;
            newType.Modified = flavour.Modified;
            newType.CreatedBy = flavour.CreatedBy;
            newType.ModifiedBy = flavour.ModifiedBy;
            newType.Alias = flavour.Alias;

            List<Field> updatedFields = new();

            for (int i = 0; i < flavour.Fields.Count; i++)
            {
                // Fields are matched by Id, and the result follows the flavour's order, not the
                // type's.
                if (newType.Fields.Any(f => f.Id.Equals(flavour.Fields[i].Id)))
                {
                    Field newField = newType.Fields.First(f => f.Id.Equals(flavour.Fields[i].Id));
                    // Only constraints, label and default come from the flavour; every other
                    // property keeps the type's value.
                    newField.Constraints = flavour.Fields[i].Constraints.Clone();
                    newField.Label = flavour.Fields[i].Label;
                    newField.DefaultValue = flavour.Fields[i].DefaultValue;

                    updatedFields.Add(newField);
                }
            }
            // Every visibility rule of the type goes and the flavour's visibility rules are added,
            // so visibility comes only from the flavour; rules with another ChangeProperty, or
            // none, are kept.
            newType.Rules.RemoveAll(r => r.ChangeProperty != null && r.ChangeProperty.Equals("vis"));

            if (flavour.Rules.Any(r => r.ChangeProperty != null && r.ChangeProperty.Equals("vis")))
            {
                newType.Rules.AddRange(flavour.Rules.Where(r => r.ChangeProperty != null && r.ChangeProperty.Equals("vis")));
            }

            newType.Fields = updatedFields;

            return newType;
        }

        /// <summary>
        /// Depth-first walk of a calculation's operand tree that appends each referenced field id
        /// to fields, which is both the result and the visited set. Expressions and function
        /// arguments are walked; a field whose own calculation is set is added and its calculation
        /// walked as well. The !fields.Contains test ends cycles: if A reads B and B reads A, each
        /// is added once. Other operand kinds add nothing. Example: X + f(Y), with Y calculated
        /// from Z, yields X, Y, Z.
        /// </summary>
        private void getFieldsForCalculation(Operand calculation, List<string> fields)
        {
            if (calculation is Expression)
            {
                Expression exp = calculation as Expression;
                for (int i = 0; i < exp.Operands.Count; i++)
                {
                    getFieldsForCalculation(exp.Operands[i], fields);
                }
            }
            else if (calculation is FieldOperand)
            {
                FieldOperand col = (FieldOperand)calculation;
                if (Fields.Any(f => f.Id == col.Field && f.InputOptions != null && f.InputOptions.AutovalueOptions != null && f.InputOptions.AutovalueOptions.Calculation != null && !fields.Contains(f.Id)))
                {
                    var f = Fields.First(f => f.Id == col.Field && f.InputOptions != null && f.InputOptions.AutovalueOptions != null && f.InputOptions.AutovalueOptions.Calculation != null && !fields.Contains(f.Id));
                    fields.Add(col.Field);
                    getFieldsForCalculation(f.InputOptions.AutovalueOptions.Calculation, fields);
                }
                else
                {
                    // Ids with no matching field are still added; the caller skips them.
                    if (!fields.Contains(col.Field))
                    {
                        fields.Add(col.Field);
                    }
                }
            }
            else if (calculation is FunctionOperand)
            {
                FunctionOperand function = (FunctionOperand)calculation;
                for (int i = 0; i < function.Arguments.ArgumentsList.Count; i++)
                {
                    getFieldsForCalculation(function.Arguments.ArgumentsList[i], fields);
                }
            }
        }

        /// <summary>
        /// Cuts a clone down to one calculated field and its inputs, each made visible and set to
        /// recalculate on field change and on new, not on save. If no field with this id has a
        /// calculation, the result has no fields and keeps only rules with no ChangeProperty or
        /// non-visibility rules that target calculatedFieldId.
        /// </summary>
        public FeatureType transmogForCalulcation(string calculatedFieldId)
        {
            FeatureType newType = this.Clone();

            Field? fieldToTransform = null;
            Operand calculation = null;

            List<Field> updatedFields = new();

            List<string> newFieldIds = new();
            for (int i = 0; i < newType.Fields.Count; i++)
            {
                Field field = newType.Fields[i];
                // Only the first field with this id and a calculation is taken, and it heads the
                // result's field list.
                if (field.Id.Equals(calculatedFieldId) && field.InputOptions != null && field.InputOptions.AutovalueOptions != null && field.InputOptions.AutovalueOptions.Calculation != null)
                {
                    fieldToTransform = field;
                    calculation = field.InputOptions.AutovalueOptions.Calculation;
                    field.Constraints.Visible = true;
                    field.InputOptions.AutovalueOptions.CalculationTriggerOnFieldChange = true;
                    field.InputOptions.AutovalueOptions.CalculationTriggerOnNew = true;
                    field.InputOptions.AutovalueOptions.CalculationTriggerOnSave = false;
                    updatedFields.Add(field);
                    break;
                }
            }
            if (fieldToTransform != null && calculation != null)
            {
                getFieldsForCalculation(calculation, newFieldIds);
                // A cycle back through the calculated field adds its own id; removing it stops the
                // loop below from adding that field twice.
                newFieldIds.Remove(calculatedFieldId);
                newFieldIds = newFieldIds.Distinct().ToList();
                // Result order is the calculated field, then inputs as the walk found them; inputs
                // that are themselves calculated get the same trigger settings.
                for (int i = 0; i < newFieldIds.Count; i++)
                {
                    string fieldId = newFieldIds[i];
                    for (int j = 0; j < newType.Fields.Count; j++)
                    {
                        Field field = newType.Fields[j];
                        if (field.Id.Equals(fieldId))
                        {
                            field.Constraints.Visible = true;
                            if (field.InputOptions != null && field.InputOptions.AutovalueOptions != null && field.InputOptions.AutovalueOptions.Calculation != null)
                            {
                                field.InputOptions.AutovalueOptions.CalculationTriggerOnFieldChange = true;
                                field.InputOptions.AutovalueOptions.CalculationTriggerOnNew = true;
                                field.InputOptions.AutovalueOptions.CalculationTriggerOnSave = false;
                            }
                            updatedFields.Add(field);
                            break;
                        }
                    }
                }
            }

            // Added only after the walk so that the calculated field's own rules pass the filter
            // below.
            newFieldIds.Add(calculatedFieldId);

            // Keeps non-visibility rules that target a kept field, plus every rule with no
            // ChangeProperty; all "vis" rules go, so no rule overrides the Visible flags set
            // above.
            newType.Rules = newType.Rules.Where(r => (newFieldIds.Contains(r.TargetId) && r.ChangeProperty != null && !r.ChangeProperty.Equals("vis")) || r.ChangeProperty == null).ToList();

            newType.Fields = updatedFields;

            return newType;

        }

        /// <summary>
        /// Reads Flavours from this but fields, alias and rules from featureType. A flavour already
        /// holding the name is the list's own object and is changed in place; otherwise a new one
        /// gets a fresh Guid id, the name as display name and an alias such as "Roads - survey" for
        /// alias Roads and name survey, and it is returned without being added to Flavours.
        /// </summary>
        public FormFlavour extractFlavour(FeatureType featureType, string flavourName)
        {
            FormFlavour flavour = null;
            if (Flavours.Any(f => f.FlavourName.Equals(flavourName)))
            {
                flavour = Flavours.First(f => f.FlavourName.Equals(flavourName));
                // Its rules are built again below, as its fields are.
                flavour.Rules = new List<FieldRule>();
            }
            else
            {
                flavour = new FormFlavour();
                flavour.Id = Guid.NewGuid().ToString();
                flavour.FlavourName = flavourName;
                flavour.FlavourDisplayName = flavourName;
                flavour.Alias = featureType.Alias + " - " + flavourName;
                flavour.Created = DateTime.Now;
                // Created uses local time from DateTime.Now.
                flavour.CreatedBy = Helpers.AuthHelper.GetEditingUsername();
            }


            List<FieldFlavour> updatedFields = new();

            // One FieldFlavour per field of featureType, in its order, with id, constraints, label
            // and default.
            for (int i = 0; i < featureType.Fields.Count; i++)
            {
                FieldFlavour fieldFlavour = new FieldFlavour();
                fieldFlavour.Id = featureType.Fields[i].Id;
                fieldFlavour.Constraints = featureType.Fields[i].Constraints.Clone();
                fieldFlavour.Label = featureType.Fields[i].Label;
                fieldFlavour.DefaultValue = featureType.Fields[i].DefaultValue;

                updatedFields.Add(fieldFlavour);


                // A reused flavour starts with no rules, so each call copies the visibility rules
                // once.
                if (flavour.Rules == null)
                {
                    flavour.Rules = new List<FieldRule>();
                }
                // Only visibility rules whose FieldId matches one of the type's fields are copied.
                flavour.Rules.AddRange(featureType.Rules.Where(r => r.FieldId != null && r.FieldId.Equals(featureType.Fields[i].Id) && r.ChangeProperty != null && r.ChangeProperty.Equals("vis")));
            }

            flavour.Fields = updatedFields;

            return flavour;
        }

    }
}
