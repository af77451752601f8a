/*
 * SerializeToLua writes a header, then hands each top-level string of nodes, in worksheet order,
 * to AppendStatements. AppendStatements follows DownNodeId links for sequence and ChildNodeId
 * links for nested blocks. Hole values become Lua text through GetHoleLua: a plugged hole recurses
 * into GetExpressionLua for the plugged node, and any other value becomes a literal through
 * GetValueLua. GetName copies a hole's text unquoted, for names and operators. A missing hole
 * yields nil or _ rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;

namespace CraftStudioCommon.ProjectData
{
    //--------------------------------------------------------------------------
    // Lua text of a visual script: each event string becomes a Behavior method, control nodes become Lua blocks,
    // literals, variables and operators become Lua expressions; any other node becomes a call named after its type
    // with its hole values as arguments.
    public partial class Script
    {
        public string SerializeToLua(int _iApiVersion)
        {
            StringBuilder lua = new StringBuilder();
            // Script properties appear only as Lua comments; the output defines nothing for them.
            lua.AppendLine("-- Exported from a visual script (script API version " + _iApiVersion.ToString(CultureInfo.InvariantCulture) + ")");
            foreach (ScriptProperty property in ScriptProperties)
            {
                lua.AppendLine("-- Property " + property.PropertyName + " (" + property.PropertyType + ")");
            }

            // Top-level strings, in the order they sit on the worksheet
            foreach (ScriptNode node in NodesById.Values.Where(x => x.UpNodeId == NoNodeId && !x.Data.NodeTypeInfo.CanBeUsedAsPiece)
                .OrderBy(x => x.Position.Y).ThenBy(x => x.Position.X).ThenBy(x => x.NodeId))
            {
                // Nodes that can be used as pieces are left out of this loop and reach the output
                // through GetHoleLua when plugged into a hole; sorting last by id keeps nodes at
                // the same position in a fixed order.
                lua.AppendLine();
                if (node.Data.NodeType == ScriptNodeType.Event)
                {
                    // Hole 0 holds the event type; for OnMessage, hole 1 names the method, so
                    // "Hit" gives function Behavior:Hit( data ), and a null or empty name falls
                    // back to the event type name.
                    ScriptNodeEventType eventType = (ScriptNodeEventType)node.Data.HoleValues[0];
                    string strName = eventType == ScriptNodeEventType.OnMessage ? node.Data.HoleValues[1] as string : null;
                    lua.AppendLine("function Behavior:" + (string.IsNullOrEmpty(strName) ? eventType.ToString() : strName) + "( data )");
                    AppendStatements(lua, node.ChildNodeId, 1);
                    lua.AppendLine("end");
                    // Nodes stacked below the event are written after its end, at depth 0, outside
                    // the function.
                    AppendStatements(lua, node.DownNodeId, 0);
                }
                else
                {
                    AppendStatements(lua, node.NodeId, 0);
                }
            }
            return lua.ToString();
        }

        void AppendStatements(StringBuilder _lua, uint _uiNodeId, int _iDepth)
        {
            string strIndent = new string('\t', _iDepth);
            // GetNode returns null for NoNodeId or an unknown id, which ends the chain.
            for (ScriptNode node = GetNode(_uiNodeId); node != null; node = GetNode(node.DownNodeId))
            {
                ScriptNodeType type = node.Data.NodeType;
                ScriptNodeType nextType = node.DownNodeId != NoNodeId ? NodesById[node.DownNodeId].Data.NodeType : type;
                // An If or ElseIf followed by an Else or ElseIf leaves its block open, so If,
                // ElseIf, Else in a row gives if a then … elseif b then … else … end with a single
                // end; Else and Condition always close.
                bool bContinuesIf = node.DownNodeId != NoNodeId && (nextType == ScriptNodeType.Else || nextType == ScriptNodeType.ElseIf);
                switch (type)
                {
                    case ScriptNodeType.If:
                    case ScriptNodeType.Condition:
                    case ScriptNodeType.ElseIf:
                    case ScriptNodeType.Else:
                        _lua.AppendLine(strIndent + (type == ScriptNodeType.Else ? "else" : (type == ScriptNodeType.ElseIf ? "elseif " : "if ") + GetHoleLua(node, 0) + " then"));
                        AppendStatements(_lua, node.ChildNodeId, _iDepth + 1);
                        if (!bContinuesIf || type == ScriptNodeType.Else || type == ScriptNodeType.Condition) _lua.AppendLine(strIndent + "end");
                        break;
                    case ScriptNodeType.While:
                        _lua.AppendLine(strIndent + "while " + GetHoleLua(node, 0) + " do");
                        AppendStatements(_lua, node.ChildNodeId, _iDepth + 1);
                        _lua.AppendLine(strIndent + "end");
                        break;
                    case ScriptNodeType.For:
                        // Hole 0 is the loop variable and holes 1 and 2 the bounds, as in for i =
                        // 1, 10 do.
                        _lua.AppendLine(strIndent + "for " + GetName(node, 0) + " = " + GetHoleLua(node, 1) + ", " + GetHoleLua(node, 2) + " do");
                        AppendStatements(_lua, node.ChildNodeId, _iDepth + 1);
                        _lua.AppendLine(strIndent + "end");
                        break;
                    case ScriptNodeType.ForEach:
                        // A true bool in hole 0 picks ipairs and anything else pairs; holes 1 and
                        // 2 name the key and value, and hole 3 gives the table.
                        _lua.AppendLine(strIndent + "for " + GetName(node, 1) + ", " + GetName(node, 2) + " in " + (node.Data.HoleValues[0] is bool && (bool)node.Data.HoleValues[0] ? "ipairs( " : "pairs( ") + GetHoleLua(node, 3) + " ) do");
                        AppendStatements(_lua, node.ChildNodeId, _iDepth + 1);
                        _lua.AppendLine(strIndent + "end");
                        break;
                    case ScriptNodeType.Function:
                        // Hole 1 is the function name and hole 2 the parameter list, copied as
                        // typed.
                        _lua.AppendLine(strIndent + "function " + GetName(node, 1) + "( " + GetName(node, 2) + " )");
                        AppendStatements(_lua, node.ChildNodeId, _iDepth + 1);
                        _lua.AppendLine(strIndent + "end");
                        break;
                    case ScriptNodeType.Comment:
                        // Each newline is followed by the indent and "-- " so every line of a
                        // multi-line text stays commented; children follow at the same depth, not
                        // nested.
                        _lua.AppendLine(strIndent + "-- " + GetName(node, 0).Replace("\n", "\n" + strIndent + "-- "));
                        AppendStatements(_lua, node.ChildNodeId, _iDepth);
                        break;
                    case ScriptNodeType.DefineLocalVariable:
                    case ScriptNodeType.SetVariableDeclaration:
                        _lua.AppendLine(strIndent + "local " + GetName(node, 0) + " = " + GetHoleLua(node, 1));
                        break;
                    case ScriptNodeType.VariableSet:
                    case ScriptNodeType.SetVariableSet:
                        _lua.AppendLine(strIndent + GetName(node, 0) + " = " + GetHoleLua(node, 1));
                        break;
                    case ScriptNodeType.Print:
                        _lua.AppendLine(strIndent + "print( " + GetHoleLua(node, 0) + " )");
                        break;
                    case ScriptNodeType.FunctionReturn:
                        _lua.AppendLine(strIndent + "return " + GetHoleLua(node, 0));
                        break;
                    case ScriptNodeType.Exit:
                        _lua.AppendLine(strIndent + "return");
                        break;
                    default:
                        // Other statement nodes become calls; their children get one more indent
                        // but no closing line.
                        _lua.AppendLine(strIndent + GetCallLua(node));
                        if (node.ChildNodeId != NoNodeId)
                        {
                            AppendStatements(_lua, node.ChildNodeId, _iDepth + 1);
                        }
                        break;
                }
            }
        }

        ScriptNode GetNode(uint _uiNodeId)
        {
            ScriptNode node;
            return _uiNodeId != NoNodeId && NodesById.TryGetValue(_uiNodeId, out node) ? node : null;
        }

        string GetCallLua(ScriptNode _node)
        {
            List<string> arguments = new List<string>();
            // Every hole becomes an argument in order: a node of type X with holes 3 and "a" gives
            // X( 3, "a" ).
            for (int i = 0; i < _node.Data.HoleValues.Count; i++) arguments.Add(GetHoleLua(_node, i));
            return _node.Data.NodeType + "( " + string.Join(", ", arguments) + " )";
        }

        // A name typed in a hole (variable, function, comment...)
        string GetName(ScriptNode _node, int _iHoleIndex)
        {
            // A missing hole gives "_", and a null value gives an empty string, as
            // Convert.ToString does for null.
            if (_iHoleIndex >= _node.Data.HoleValues.Count) return "_";
            object value = _node.Data.HoleValues[_iHoleIndex];
            ScriptNodeHoleString holeString = value as ScriptNodeHoleString;
            return holeString != null ? holeString.RawValue : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        string GetHoleLua(ScriptNode _node, int _iHoleIndex)
        {
            if (_iHoleIndex >= _node.Data.HoleValues.Count) return "nil";
            object value = _node.Data.HoleValues[_iHoleIndex];
            ScriptNodeHolePluggable pluggable = value as ScriptNodeHolePluggable;
            // Only a plug whose node still exists is expanded; an empty plug falls through to
            // GetValueLua, which writes nil.
            if (pluggable != null && pluggable.NodeId != NoNodeId && NodesById.ContainsKey(pluggable.NodeId))
            {
                return GetExpressionLua(NodesById[pluggable.NodeId]);
            }
            return GetValueLua(value);
        }

        static string GetValueLua(object _value)
        {
            if (_value == null) return "nil";
            if (_value is bool) return (bool)_value ? "true" : "false";
            // The "R" format round-trips the value, and the invariant culture keeps a dot as
            // decimal separator, so 0.1 stays 0.1 in any locale.
            if (_value is double) return ((double)_value).ToString("R", CultureInfo.InvariantCulture);
            if (_value is string) return Quote((string)_value);
            if (_value is ScriptNodeHoleNumber) return ((ScriptNodeHoleNumber)_value).RawValue.ToString("R", CultureInfo.InvariantCulture);
            if (_value is ScriptNodeHoleBoolean) return ((ScriptNodeHoleBoolean)_value).RawValue ? "true" : "false";
            if (_value is ScriptNodeHoleString) return Quote(((ScriptNodeHoleString)_value).RawValue);
            if (_value is ScriptNodeHoleVector3)
            {
                Vector3 v = ((ScriptNodeHoleVector3)_value).RawValue;
                // Components use the default float format in the invariant culture: (1, 2.5, 0)
                // gives Vector3:New( 1, 2.5, 0 ).
                return string.Format(CultureInfo.InvariantCulture, "Vector3:New( {0}, {1}, {2} )", v.X, v.Y, v.Z);
            }
            if (_value is ScriptNodeHoleQuaternion)
            {
                Quaternion q = ((ScriptNodeHoleQuaternion)_value).RawValue;
                return string.Format(CultureInfo.InvariantCulture, "Quaternion:New( {0}, {1}, {2}, {3} )", q.X, q.Y, q.Z, q.W);
            }
            if (_value is ScriptNodeHoleMapBlockOrientation) return Quote(((ScriptNodeHoleMapBlockOrientation)_value).RawValue.ToString());
            if (_value is ScriptNodeHolePluggable) return "nil";
            return Quote(_value.ToString());
        }

        static string Quote(string _strValue)
        {
            // Backslashes are escaped first so the backslashes added for quotes and line breaks
            // are not doubled; a"b becomes "a\"b", and null becomes "".
            return "\"" + (_strValue ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
        }

        string GetExpressionLua(ScriptNode _node)
        {
            switch (_node.Data.NodeType)
            {
                case ScriptNodeType.NumberValue:
                case ScriptNodeType.NumericLiteral:
                case ScriptNodeType.StringValue:
                case ScriptNodeType.StringLiteral:
                case ScriptNodeType.BooleanValue:
                case ScriptNodeType.BooleanLiteral:
                    return GetHoleLua(_node, 0);
                case ScriptNodeType.NilValue:
                case ScriptNodeType.NullLiteral:
                    return "nil";
                case ScriptNodeType.VariableRead:
                    return GetName(_node, 0);
                case ScriptNodeType.SelfGameObject:
                    return "self.gameObject";
                case ScriptNodeType.Not:
                case ScriptNodeType.BooleanNot:
                    return "not " + GetHoleLua(_node, 0);
                case ScriptNodeType.Negative:
                    return "-( " + GetHoleLua(_node, 0) + " )";
                case ScriptNodeType.Concatenate:
                    // Each binary form is parenthesized, so the node tree's nesting decides
                    // grouping whatever Lua's operator precedence.
                    return "( " + GetHoleLua(_node, 0) + " .. " + GetHoleLua(_node, 1) + " )";
                case ScriptNodeType.Arithmetic:
                case ScriptNodeType.BigFourOp:
                case ScriptNodeType.Compare:
                case ScriptNodeType.Comparison:
                case ScriptNodeType.BooleanOp:
                case ScriptNodeType.Boolean:
                    {
                        string strOperator = GetName(_node, 0);
                        // Hole 0 holds the operator text and holes 1 and 2 the operands; Lua
                        // writes inequality as ~=, so holes "!=", a, b give ( a ~= b ).
                        if (strOperator == "!=") strOperator = "~=";
                        return "( " + GetHoleLua(_node, 1) + " " + strOperator + " " + GetHoleLua(_node, 2) + " )";
                    }
                case ScriptNodeType.Add:
                    return "( " + GetHoleLua(_node, 0) + " + " + GetHoleLua(_node, 1) + " )";
                case ScriptNodeType.Subtract:
                    return "( " + GetHoleLua(_node, 0) + " - " + GetHoleLua(_node, 1) + " )";
                case ScriptNodeType.Multiply:
                    return "( " + GetHoleLua(_node, 0) + " * " + GetHoleLua(_node, 1) + " )";
                case ScriptNodeType.Vector3New:
                    return "Vector3:New( " + GetHoleLua(_node, 0) + ", " + GetHoleLua(_node, 1) + ", " + GetHoleLua(_node, 2) + " )";
                default:
                    // Other expression nodes use the same call form as other statement nodes.
                    return GetCallLua(_node);
            }
        }
    }
}
