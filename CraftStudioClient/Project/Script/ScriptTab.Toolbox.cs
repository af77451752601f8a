/*
 * Fills the visual-script editor's toolbox with the nodes of one category. SetupToolbox empties
 * mToolboxEntriesBoxGroup, then for the chosen VisualScriptingToolboxType adds title panels from
 * CreateTitlePanel, using VisualScripting strings whose culture the client sets at startup, and
 * below each title ToolboxNodeWidget entries bound to mVisualScriptEditor. Every entry wraps a new
 * ScriptNodeData built from a ScriptNodeType and a list of starting values: plain strings,
 * booleans, numbers or enum values, and hole objects, some with RawValue preset. The order of
 * AddChild calls is the display order, and a type with no matching case leaves the toolbox empty.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using CraftStudioCommon;
using NuclearWinter;
using NuclearWinter.UI;
using CraftStudio.i18n;
using CraftStudio.Project.Script;
using CraftStudio.Project.Script.Visual;
using CraftStudioCommon.ProjectData;
using CraftStudioCommon.ProjectData.Components;
using Microsoft.Xna.Framework.Input;

namespace CraftStudio.Project.Script
{
    partial class ScriptTab : AssetTabChannel
    {
        /// <summary>
        /// Called with the selected category; each call rebuilds the toolbox from scratch, so
        /// calling it twice with the same type yields the same list rather than a doubled one.
        /// </summary>
        private void SetupToolbox(VisualScriptingToolboxType _type)
        {
            // Clearing first is what makes switching categories replace the previous entries
            // instead of appending to them.
            mToolboxEntriesBoxGroup.Clear();

            // Every case follows one pattern: a title panel, then its node widgets in display
            // order, repeated per group. There is no default case, so an unmatched type leaves the
            // box cleared.
            switch (_type)
            {
                case VisualScriptingToolboxType.Events:
                    {
                        // Event nodes share ScriptNodeType.Event and differ only in the
                        // ScriptNodeEventType in the first slot; each also carries an empty string
                        // as its second starting value.
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxEvents));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Event, new List<object>() { ScriptNodeEventType.OnEditorStart, "" })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Event, new List<object>() { ScriptNodeEventType.OnPlayerJoined, "" })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Event, new List<object>() { ScriptNodeEventType.OnPlayerLeft, "" })));
                        // The message group holds the game-object-message event, built like the
                        // events above, and the send node, whose starting values are a pluggable
                        // hole, an empty string and another pluggable hole.
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxMessages));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Event, new List<object>() { ScriptNodeEventType.OnGameObjectMessage, "" })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SendGameObjectMessage, new List<object>() { new ScriptNodeHolePluggable(), "", new ScriptNodeHolePluggable() })));
                    }
                    break;
                case VisualScriptingToolboxType.Flow:
                    {
                        // Condition, If and Until each start with one boolean hole; Else gets an
                        // empty list, so it carries no values.
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxControl));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Condition, new List<object>() { new ScriptNodeHoleBoolean() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Else, new List<object>() { })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.If, new List<object>() { new ScriptNodeHoleBoolean() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Until, new List<object>() { new ScriptNodeHoleBoolean() })));
                        // For starts with an empty string and two number holes preset to 1 and 10;
                        // Function starts with false, two empty strings and a pluggable hole;
                        // FunctionReturn with a single empty string.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.For, new List<object>() { "", new ScriptNodeHoleNumber() { RawValue = 1 }, new ScriptNodeHoleNumber() { RawValue = 10 } })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Function, new List<object>() { false, "", "", new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.FunctionReturn, new List<object>() { "" })));
                        // Comparison and Boolean carry their operator as a leading string, "=="
                        // and "and", followed by two holes; Not takes a single boolean hole.
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxComparisonsAndBooleans));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Comparison, new List<object>() { "==", new ScriptNodeHolePluggable(), new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Not, new List<object>() { new ScriptNodeHoleBoolean() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Boolean, new List<object>() { "and", new ScriptNodeHoleBoolean(), new ScriptNodeHoleBoolean() })));
                    }
                    break;
                case VisualScriptingToolboxType.Variables:
                    {
                        // Variable read and set start with an empty string and a pluggable hole;
                        // the set-variable declaration carries one empty string and SetVariableSet
                        // nothing.
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxVariables));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.VariableRead, new List<object>() { "", new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.VariableSet, new List<object>() { "", new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetVariableDeclaration, new List<object>() { "" })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetVariableSet, new List<object>() { })));

                        // Literal nodes hold their value directly rather than in a hole: an empty
                        // string, the double 0.0, false, and no value at all for null.
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxLiterals));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.StringLiteral, new List<object>() { "" })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.NumericLiteral, new List<object>() { 0.0d })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.BooleanLiteral, new List<object>() { false })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.NullLiteral, new List<object>() { })));
                    }
                    break;
                case VisualScriptingToolboxType.Math:
                    {
                        // Arithmetic carries "+" as its operator string before two pluggable
                        // holes. Negative carries two pluggable holes, RoundInt one number hole,
                        // and RoundPrecision the string "round" then a number hole.
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxArithmetic));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Arithmetic, new List<object>() { "+", new ScriptNodeHolePluggable(), new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Negative, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.RoundInt, new List<object>() { new ScriptNodeHoleNumber() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.RoundPrecision, new List<object>() { "round", new ScriptNodeHoleNumber() })));
                        // Clamp starts with false and two number holes. Min, listed in this group,
                        // has three number holes, the second and third preset to 0 and 1.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Clamp, new List<object>() { false, new ScriptNodeHoleNumber(), new ScriptNodeHoleNumber() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Min, new List<object>() { new ScriptNodeHoleNumber(), new ScriptNodeHoleNumber() { RawValue = 0.0f }, new ScriptNodeHoleNumber() { RawValue = 1.0f } })));

                        // Max starts with two number holes preset to 0 and 1; RandomInteger with
                        // two preset to 1 and 10.
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxMisc));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Max, new List<object>() { new ScriptNodeHoleNumber() { RawValue = 0.0f }, new ScriptNodeHoleNumber() { RawValue = 1.0f } })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.RandomInteger, new List<object>() { new ScriptNodeHoleNumber() { RawValue = 1.0f }, new ScriptNodeHoleNumber() { RawValue = 10.0f } })));

                        // Cos and ToDeg carry a function name string, "cos" and "deg", before a
                        // number hole; Atan2 takes two number holes.
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxTrigonometry));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Cos, new List<object>() { "cos", new ScriptNodeHoleNumber() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Atan2, new List<object>() { new ScriptNodeHoleNumber(), new ScriptNodeHoleNumber() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ToDeg, new List<object>() { "deg", new ScriptNodeHoleNumber() })));
                        

                        // Vector3 and Vector2 take three and two number holes; VectorConstant
                        // takes a Vector3 hole followed by false. Length, LengthSquared and
                        // Distance take one, one and two Vector3 holes.
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxVectors));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Vector3, new List<object>() { new ScriptNodeHoleNumber(), new ScriptNodeHoleNumber(), new ScriptNodeHoleNumber() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Vector2, new List<object>() { new ScriptNodeHoleNumber(), new ScriptNodeHoleNumber() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.VectorConstant, new List<object>() { new ScriptNodeHoleVector3(), false })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Length, new List<object>() { new ScriptNodeHoleVector3() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.LengthSquared, new List<object>() { new ScriptNodeHoleVector3() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Distance, new List<object>() { new ScriptNodeHoleVector3(), new ScriptNodeHoleVector3() })));
                        // Lerp starts with two Vector3 holes, a number hole preset to 0.5 and the
                        // string "Lerp"; Add, Subtract and Multiply take two Vector3 holes;
                        // Components takes a Vector3 hole and a quaternion hole.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Lerp, new List<object>() { new ScriptNodeHoleVector3(), new ScriptNodeHoleVector3(), new ScriptNodeHoleNumber() { RawValue = 0.5f }, "Lerp" })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Add, new List<object>() { new ScriptNodeHoleVector3(), new ScriptNodeHoleVector3() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Subtract, new List<object>() { new ScriptNodeHoleVector3(), new ScriptNodeHoleVector3() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Multiply, new List<object>() { new ScriptNodeHoleVector3(), new ScriptNodeHoleVector3() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Components, new List<object>() { new ScriptNodeHoleVector3(), new ScriptNodeHoleQuaternion() })));


                        // Raycast takes two Vector3 holes. RaycastClosestPosition mixes kinds: a
                        // pluggable hole, false, the component name string "ModelRenderer", then
                        // another pluggable hole.
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxRays));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Raycast, new List<object>() { new ScriptNodeHoleVector3(), new ScriptNodeHoleVector3() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.RaycastClosestPosition, new List<object>() { new ScriptNodeHolePluggable(), false, "ModelRenderer", new ScriptNodeHolePluggable() })));

                        // GetPlaneFromPoint, like Euler in the quaternion group, takes a Vector3
                        // hole and a number hole; Slerp takes two quaternion holes and a number
                        // hole.
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxPlanes));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.GetPlaneFromPoint, new List<object>() { new ScriptNodeHoleVector3(), new ScriptNodeHoleNumber() })));

                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxQuaternions));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Euler, new List<object>() { new ScriptNodeHoleVector3(), new ScriptNodeHoleNumber() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Slerp, new List<object>() { new ScriptNodeHoleQuaternion(), new ScriptNodeHoleQuaternion(), new ScriptNodeHoleNumber() })));
                    }
                    break;
                case VisualScriptingToolboxType.Miscellaneous:
                    {
                        // Scene nodes take pluggable holes, except SetSceneFog, which leads with a
                        // string hole, and GetCurrentSceneGameObject, which carries nothing.
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxSceneManagement));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.StartScene, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.StartSceneProgressive, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetActiveSceneFog, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetSceneFog, new List<object>() { new ScriptNodeHoleString(), new ScriptNodeHolePluggable(), new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.GetSceneFog, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.GetCurrentSceneGameObject, new List<object>() { })));
                        // Assert takes one pluggable hole; CreateBody in the physics group takes
                        // one Vector3 hole.
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxDebugging));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Assert, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxPhysics));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.CreateBody, new List<object>() { new ScriptNodeHoleVector3() })));
                        // WorldToScreen takes two number holes, GetGameAspectRatio nothing, and
                        // IsConsoleOpened a boolean hole.
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxScreen));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.WorldToScreen, new List<object>() { new ScriptNodeHoleNumber(), new ScriptNodeHoleNumber() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.GetGameAspectRatio, new List<object>() { })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.IsConsoleOpened, new List<object>() { new ScriptNodeHoleBoolean() })));
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxAudio));
                        // The one-shot sound entry is held in a local before being added; its only
                        // starting value is a number hole preset to 1.
                        ToolboxNodeWidget _oneShotSound = new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.OneShotSound, new List<object>() { new ScriptNodeHoleNumber() { RawValue = 1.0f } }));
                        mToolboxEntriesBoxGroup.AddChild(_oneShotSound);
                    }
                    break;
                case VisualScriptingToolboxType.Input:
                    {
                        // Each button node takes a single string hole, as does Axis in the next
                        // group.
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxButtons));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ButtonDown, new List<object>() { new ScriptNodeHoleString() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ButtonJustDown, new List<object>() { new ScriptNodeHoleString() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ButtonJustUp, new List<object>() { new ScriptNodeHoleString() })));
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxAxes));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Axis, new List<object>() { new ScriptNodeHoleString() })));
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxMouse));
                        // MouseVisible takes a boolean hole, while IsMouseVisible and
                        // MouseSensitivity hold a plain false instead of a hole.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.MouseVisible, new List<object>() { new ScriptNodeHoleBoolean() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.IsMouseVisible, new List<object>() { false })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.MouseSensitivity, new List<object>() { false })));
                    }
                    break;
                case VisualScriptingToolboxType.GameObject:
                    {
                        // Instantiate takes a string hole and two pluggable holes;
                        // InstantiateInScene one of each. The hierarchy lookups take a pluggable
                        // hole, and the in-scene variant adds a string hole.
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxGameObject));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Instantiate, new List<object>() { new ScriptNodeHoleString(), new ScriptNodeHolePluggable(), new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.InstantiateInScene, new List<object>() { new ScriptNodeHoleString(), new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.GetHierarchyGameObject, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.GetHierarchyGameObjectInScene, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleString() })));

                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxParentChildren));
                        // Parent, child and removal nodes take only pluggable holes, one or two
                        // each.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.GetChildren, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetParent, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.RemoveGameObject, new List<object>() { new ScriptNodeHolePluggable() })));
                        
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxPosition));
                        // SetGameObjectPosition takes a pluggable hole, a Vector3 hole and false;
                        // the XZ variant a pluggable hole and false; LookTowards a pluggable hole,
                        // a Vector3 hole and the string "Global".
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetGameObjectPosition, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleVector3(), false })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetGameObjectPositionXZ, new List<object>() { new ScriptNodeHolePluggable(), false })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.LookTowards, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleVector3(), "Global" })));

                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxOrientation));
                        // Each orientation node starts with a pluggable hole. All but
                        // RotateArroundAxisTowards end with a plain false, and between the two
                        // sits a quaternion hole, a Vector3 hole or nothing.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetGameObjectRotation, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleQuaternion(), false })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetGameObjectRotationAnYZ, new List<object>() { new ScriptNodeHolePluggable(), false })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.RotateBy, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleQuaternion(), false })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.RotationAroundAxisBy, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleVector3(), false })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.RotateArroundAxisBy, new List<object>() { new ScriptNodeHolePluggable(), false })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.RotateEulerAnglesBy, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleVector3(), false })));
                        // RotateArroundAxisTowards ends with a Vector3 hole, with no trailing
                        // boolean.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.RotateArroundAxisTowards, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleVector3() })));

                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxScale));
                        // SetGameObjectScale takes a pluggable hole and a Vector3 hole;
                        // ResetGameObjectScale a single pluggable hole.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetGameObjectScale, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleVector3() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ResetGameObjectScale, new List<object>() { new ScriptNodeHolePluggable() })));

                    }
                    break;
                case VisualScriptingToolboxType.Components:
                    {
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxComponents));
                        // GetComponent and AddComponent preset their string hole to
                        // "ModelRenderer"; ReplaceComponent and CloneComponent take two pluggable
                        // holes.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.GetComponent, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleString() { RawValue = "ModelRenderer" } })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.AddComponent, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleString() { RawValue = "ModelRenderer" } })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ReplaceComponent, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.CloneComponent, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHolePluggable() })));

                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ComponentRenderer));
                        // Renderer checks take a pluggable hole, and IsRendererVisible adds a
                        // number hole.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.IsRendererVisible, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleNumber() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.IsInSceneView, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ComponentModelRenderer));
                        // Model renderer nodes take one or two pluggable holes, except that
                        // CurrentAnimation follows its pluggable hole with a boolean hole,
                        // IsModelRendererAnimated with a number hole and
                        // GetModelRendererAnimsQueueLength with a string hole.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.GetAnimationRate, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetAnimationRate, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.PlayAnimation, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.PlayAnimationBlend, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.CurrentAnimation, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleBoolean() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.StopAnimation, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.CommitModelTransformationChanges, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.IsModelRendererAnimated, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleNumber() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.GetModelRendererAnimsQueueLength, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleString() })));
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ComponentMapRenderer));
                        // Map renderer nodes take only pluggable holes, one or two each.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.CloneMap, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ClearMap, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ReassignMap, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetMapBlock, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ComponentTextRenderer));
                        // Every text renderer node starts with a pluggable hole; the second value,
                        // where there is one, is another pluggable hole, a string hole, a text
                        // alignment hole or a number hole, while the getter, the parser and
                        // SetTextRendererSpriteFont carry nothing more.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetTextRendererString, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.GetTextRendererString, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.AppendTextRendererString, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleString() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ParseTextRendererToNumber, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetTextRendererTextAlignment, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleTextAlignment() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetTextRendererSpriteFont, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetTextRendererAlphaReferenceValue, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleNumber() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetTextFromLocalisation, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleString() })));
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ComponentPhysics));
                        // The body type appears two ways: ChangeBodyType uses a body-type hole
                        // preset to "Dynamic", SetBodyType the plain string "Dynamic"; GetBodyType
                        // has a number hole preset to 1.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ChangeBodyType, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHolePhysicsBodyType() { RawValue = "Dynamic" } })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetBodyType, new List<object>() { "Dynamic" })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.GetBodyType, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleNumber() { RawValue = 1 } })));
                        // AddForce starts with a pluggable hole, false and three boolean holes;
                        // SetLinearFactor presets its Vector3 hole to Vector3.One, SetMass its
                        // number hole to 1, and ApplyBouncinessAndFriction two number holes to 1.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.AddForce, new List<object>() { new ScriptNodeHolePluggable(), false, new ScriptNodeHoleBoolean(), new ScriptNodeHoleBoolean(), new ScriptNodeHoleBoolean() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetLinearFactor, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleVector3() { RawValue = Vector3.One } })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetMass, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleNumber() { RawValue = 1 } })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ApplyBouncinessAndFriction, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleNumber() { RawValue = 1 }, new ScriptNodeHoleNumber() { RawValue = 1 } })));
                        // AstarSearchPath takes three pluggable holes; the move and rotate nodes
                        // pair a pluggable hole with a Vector3 or quaternion hole, and RotateBody
                        // puts false between them.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.AstarSearchPath, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHolePluggable(), new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.MoveBody, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleVector3() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.RotateBody, new List<object>() { new ScriptNodeHolePluggable(), false, new ScriptNodeHoleVector3() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ApplyTorque, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleVector3() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.MoveBodyTo, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleQuaternion() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetBodyPosition, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleVector3() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.RotateBodyTo, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleQuaternion() })));
                        // SetForceFramesLength and ClearForceFrames take one pluggable hole; the
                        // velocity setters and SetBodyOffset preset their Vector3 hole to
                        // Vector3.Zero.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetForceFramesLength, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetLinearVelocity, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleVector3() { RawValue = Vector3.Zero } })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ClearForceFrames, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetAngularVelocity, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleVector3() { RawValue = Vector3.Zero } })));
                        // Both impulse nodes put false between their pluggable hole and Vector3
                        // hole; SetForceFrameParameters presets a number hole to 0.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ApplyImpulse, new List<object>() { new ScriptNodeHolePluggable(), false, new ScriptNodeHoleVector3() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ApplyAngularImpulse, new List<object>() { new ScriptNodeHolePluggable(), false, new ScriptNodeHoleVector3() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.WakeUpBody, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetForceFrameParameters, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleNumber() { RawValue = 0 } })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.NormalizeMass, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetBodyOffset, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleVector3() { RawValue = Vector3.Zero } })));
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ComponentCamera));
                        // ScreenResolution takes two pluggable holes. ProjectionMode uses a
                        // projection-mode hole preset to "Perspective" while
                        // SetTargetProjectionMode carries the plain string.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ScreenResolution, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ProjectionMode, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleCameraProjectionMode() { RawValue = "Perspective" } })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetTargetProjectionMode, new List<object>() { "Perspective" })));
                        // FOV and Depth preset their number hole to 45 and 10.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.FOV, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleNumber() { RawValue = 45 } })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.Depth, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleNumber() { RawValue = 10 } })));
                        // LayerMask carries the string "FOV" after its pluggable hole; ClearColor
                        // presets two number holes to 0 and ViewportSize two to 1.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.LayerMask, new List<object>() { new ScriptNodeHolePluggable(), "FOV" })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ClearColor, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleNumber() { RawValue = 0 }, new ScriptNodeHoleNumber() { RawValue = 0 } })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ViewportSize, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleNumber() { RawValue = 1 }, new ScriptNodeHoleNumber() { RawValue = 1 } })));
                    }
                    break;
                case VisualScriptingToolboxType.Assets:
                    {
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.ToolboxAssets));
                        // GetGameObjectFromAsset takes two string holes.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.GetGameObjectFromAsset, new List<object>() { new ScriptNodeHoleString(), new ScriptNodeHoleString() })));

                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.AssetMap));
                        // SetMapBlockEx takes a pluggable hole, four number holes and a
                        // block-orientation hole; ClearMapEx and SetMapSize each take a pluggable
                        // hole and three number holes.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetMapBlockEx, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleNumber(), new ScriptNodeHoleNumber(), new ScriptNodeHoleNumber(), new ScriptNodeHoleNumber(), new ScriptNodeHoleMapBlockOrientation() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ClearMapEx, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleNumber(), new ScriptNodeHoleNumber(), new ScriptNodeHoleNumber() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetMapSize, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleNumber(), new ScriptNodeHoleNumber(), new ScriptNodeHoleNumber() })));
                        // MapBlockOrientation holds the enum value BlockOrientation.FrontTop
                        // directly, not in a hole.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.MapBlockOrientation, new List<object>() { CraftStudioCommon.ProjectData.BlockOrientation.FrontTop })));



                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.AssetTileSet));
                        // SetTile takes a pluggable hole and a number hole.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetTile, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleNumber() })));
                        
                        mToolboxEntriesBoxGroup.AddChild(CreateTitlePanel(VisualScripting.AssetSound));
                        // Every sound and music node starts with one pluggable hole, and most
                        // carry nothing else.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.PlaySoundAsset, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.PlayLayeredSoundAsset, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.PauseMusic, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.ResumeMusic, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.StopMusic, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetMusicAssetVolume, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetMusicAssetPitch, new List<object>() { new ScriptNodeHolePluggable() })));
                        // IsMusicAssetPlaying adds a boolean hole preset to false;
                        // MusicAssetVolume below adds a number hole preset to 1, and
                        // MusicAssetPitch and MusicAssetLength number holes preset to 0.
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.IsMusicAssetPlaying, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleBoolean() { RawValue = false } })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.IsMusicAssetPaused, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.MusicAssetVolume, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleNumber() { RawValue = 1 } })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.MusicAssetLoop, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.MusicAssetPitch, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleNumber() { RawValue = 0 } })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.MusicAssetPlayPosition, new List<object>() { new ScriptNodeHolePluggable() })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.MusicAssetLength, new List<object>() { new ScriptNodeHolePluggable(), new ScriptNodeHoleNumber() { RawValue = 0 } })));
                        mToolboxEntriesBoxGroup.AddChild(new ToolboxNodeWidget(mVisualScriptEditor, new ScriptNodeData(ScriptNodeType.SetMusicAssetPlayPosition, new List<object>() { new ScriptNodeHolePluggable() })));

                    }
                    break;
            }
        }
    }
}
