/*
 * Holds a change to a Transform's position, rotation and scale, built from named text arguments
 * and applied later. ParseTransformationArg turns a name (position, rotation or scale, with an
 * optional trailing + or -) and a value (a vector or the word default) into a mode for that part
 * plus a value in Offset. ApplyTransformation then sets, adds to or resets each part of the
 * Transform. MergeWith lets a later transformation replace the parts it defines.
 */
using MileRel.Pelbelia.Yarn;
using UnityEngine;

namespace MileRel.Pelbelia
{
    [System.Serializable]
    public class NodeTransformation
    {
        [SerializeField] private TransformInfo Offset;
        [SerializeField] private TransformationType PositionType;
        [SerializeField] private TransformationType RotationType;
        [SerializeField] private TransformationType ScaleType;

        /// <summary>
        /// A prefix match, so names with a trailing + or - also pass. ParseTransformationArg does
        /// the exact check.
        /// </summary>
        public static bool IsTransformationArgName(string argName)
        {
            return argName.StartsWith("position") || argName.StartsWith("rotation") || argName.StartsWith("scale");
        }

        /// <summary>
        /// Returns false when the value is neither default nor a vector CommandHandler can parse,
        /// or when the name, after losing a trailing sign, is not exactly one of the three parts. A
        /// trailing + adds the vector to the stored offset, - subtracts it, and no sign replaces
        /// it. For example, position- (3,0,0) then position+ (1,0,0), starting from a zero offset,
        /// leave Offset.Position at (-2,0,0) in Adding mode.
        /// </summary>
        public bool ParseTransformationArg(string argName, string param)
        {
            bool isSetting = true;
            bool isAdditive = false, isDefault = false;
            Vector3 vec;

            // argName must not be empty.
            char lastChar = argName[argName.Length - 1];
            if(lastChar == '+' || lastChar == '-')
            {
                isSetting = false;
                if(lastChar == '+') isAdditive = true;
                argName = argName.Remove(argName.Length - 1);
            }

            vec = Vector3.zero;
            // Case-insensitive, so Default or DEFAULT also select Reset. The offset for that part
            // is left as it was.
            if(param.ToLower() == "default")
            {
                isDefault = true;
            }
            else if(!CommandHandler.TryParseVector3(param, out vec)) return false;

            if(argName == "position")
            {
                if(isDefault) PositionType = TransformationType.Reset;
                else
                {
                    // Set before the branch so both signed forms end up as Adding. The unsigned
                    // form changes it to Setting. A signed form after an unsigned one adds onto
                    // the set value and switches the mode to Adding.
                    PositionType = TransformationType.Adding;
                    if(isSetting)
                    {
                        Offset.Position = vec;
                        PositionType = TransformationType.Setting;
                    }
                    else if(isAdditive) Offset.Position += vec;
                    else Offset.Position -= vec;
                }
                return true;
            }

            if(argName == "rotation")
            {
                if(isDefault) RotationType = TransformationType.Reset;
                else
                {
                    RotationType = TransformationType.Adding;
                    if(isSetting)
                    {
                        Offset.Rotation = Quaternion.Euler(vec);
                        RotationType = TransformationType.Setting;
                    }
                    else if(isAdditive) Offset.Rotation *= Quaternion.Euler(vec);
                    else Offset.Rotation *= Quaternion.Euler(-vec);
                }
                return true;
            }
            
            if(argName == "scale")
            {
                if(isDefault) ScaleType = TransformationType.Reset;
                else
                {
                    ScaleType = TransformationType.Adding;
                    if(isSetting)
                    {
                        Offset.Scale = vec;
                        ScaleType = TransformationType.Setting;
                    }
                    else if(isAdditive) Offset.Scale += vec;
                    else Offset.Scale -= vec;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Position and rotation are written in world space and scale in local space. A part in
        /// None is left as it is, and a part in Reset takes its value from defaults.
        /// </summary>
        public void ApplyTransformation(Transform transform, TransformInfo defaults = default)
        {
            switch(PositionType)
            {
                case TransformationType.Setting: transform.position = Offset.Position; break;
                case TransformationType.Adding: transform.position += Offset.Position; break;
                case TransformationType.Reset: transform.position = defaults.Position; break;
            }
            switch(RotationType)
            {
                case TransformationType.Setting: transform.rotation = Offset.Rotation; break;
                // Multiplying on the right applies Offset.Rotation in the object's own frame.
                case TransformationType.Adding: transform.rotation *= Offset.Rotation; break;
                case TransformationType.Reset: transform.rotation = defaults.Rotation; break;
            }
            switch(ScaleType)
            {
                case TransformationType.Setting: transform.localScale = Offset.Scale; break;
                case TransformationType.Adding: transform.localScale += Offset.Scale; break;
                case TransformationType.Reset: transform.localScale = defaults.Scale; break;
            }
        }

        /// <summary>
        /// Each part the other transformation defines replaces this one's mode and value outright,
        /// even in Adding mode, so offsets are not summed. Parts the other leaves at None keep this
        /// one's values.
        /// </summary>
        public void MergeWith(NodeTransformation transformation)
        {
            if(transformation.PositionType != TransformationType.None)
            {
                PositionType = transformation.PositionType;
                Offset.Position = transformation.Offset.Position;
            }

            if(transformation.RotationType != TransformationType.None)
            {
                RotationType = transformation.RotationType;
                Offset.Rotation = transformation.Offset.Rotation;
            }

            if(transformation.ScaleType != TransformationType.None)
            {
                ScaleType = transformation.ScaleType;
                Offset.Scale = transformation.Offset.Scale;
            }
        }

        /// <summary>
        /// None means the part was never given; Reset restores the supplied default; Setting
        /// replaces the current value; Adding combines with it.
        /// </summary>
        [System.Serializable]
        public enum TransformationType
        {
            None,
            Reset,
            Setting,
            Adding
        }
    }
}
