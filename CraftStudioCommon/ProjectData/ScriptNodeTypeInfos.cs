using System;
using System.Collections.Generic;

namespace CraftStudioCommon.ProjectData
{
    public partial class ScriptNodeData
    {
        // Per node type: * = a piece (a value plugged in a hole), else a statement; then one letter per hole:
        // P node piece, N number, B boolean, R raw boolean, S string, M map block orientation
        const string kNodeTypeTable =
            "*Add PP;AddComponent PS;AddForce PRBBB;AppendScene PP;AppendScenePiece PP;AppendTextRendererString PS;" +
            "ApplyAngularImpulse PRP;ApplyBouncinessAndFriction PNN;ApplyImpulse PRP;ApplyTorque PP;*Arithmetic SPP;Assert P;" +
            "*AstarSearchPath PPP;*Atan2 NN;AudioSetMasterVolume N;*Axis S;*BigFourOp SPP;*Boolean SBB;*BooleanLiteral R;" +
            "*BooleanNot B;*BooleanOp SBB;*BooleanValue R;*ButtonDown S;*ButtonJustDown S;*ButtonJustUp S;*CameraCreateRay PP;" +
            "*CameraGetFOVOrthographicScale PS;*CameraProjectionMode S;CameraSetFOV PN;CameraSetOrthographicScale PN;" +
            "CameraSetProjectionMode PS;CameraSetRenderViewportPosition PNN;CameraSetRenderViewportSize PNN;ChangeBodyType PS;" +
            "*Clamp RNN;ClearColor PNN;ClearForceFrames P;ClearMap P;ClearMapEx PNNN;*CloneComponent PP;*CloneMap PP;Comment S;" +
            "CommitModelTransformationChanges P;*Compare SPP;*Comparison SPP;*Components PP;*Concatenate PP;Condition B;*Cos SN;" +
            "CreateBody P;CreateGameObject SP;*CurrentAnimation PB;DefineLocalVariable SP;Depth PN;Destroy P;*Distance PP;Else;" +
            "ElseIf B;*Euler PN;Event SS;Exit;FOV PN;*FindAsset SS;*FindGameObject S;For SNN;ForEach RSSP;Function RSSP;" +
            "FunctionReturn S;GameObjectCreateComponent PS;GameObjectCreateScriptedBehavior PP;*GameObjectGetChildren P;" +
            "*GameObjectGetComponent PS;*GameObjectGetName P;*GameObjectGetParent P;*GameObjectGetScriptedBehavior PP;" +
            "GameObjectSendMessage PSP;GameObjectSetName PS;GameObjectSetParent PP;*GetAlignment P;*GetAnimation P;" +
            "*GetAnimationRate PP;*GetBlockTransform PS;*GetBlockTypeShape PN;*GetBodyType PN;*GetChildren P;*GetComponent PS;" +
            "*GetCurrentSceneGameObject;*GetFont P;*GetGameAspectRatio;*GetGameObjectFromAsset SS;*GetHierarchyGameObject P;" +
            "*GetHierarchyGameObjectInScene PS;*GetMap P;*GetModel P;*GetModelRendererAnimsQueueLength PS;*GetOpacity P;" +
            "*GetPlaneFromPoint PN;*GetSceneFog P;*GetText P;*GetTextRendererString P;*GetTextWidth PS;*GetTileSet P;*GetValue S;" +
            "If B;*InputGetAxisValue S;*InputGetMousePositionOrDelta R;*InputIsButtonDown S;InputLockOrUnlockMouse R;" +
            "InputSetMouseVisible B;*InputWasButtonJustPressed S;*InputWasButtonJustReleased S;*Instantiate SPP;" +
            "InstantiateInScene SP;*IsAnimationPlaying P;*IsConsoleOpened B;*IsInSceneView P;*IsModelRendererAnimated PN;" +
            "*IsMouseVisible R;*IsMusicAssetPaused P;*IsMusicAssetPlaying PB;*IsRendererVisible PN;LayerMask PS;*Length P;" +
            "*LengthSquared P;*Lerp PPNS;LoadScene P;LookTowards PPS;*MapBlockOrientation M;*MapGetBlockIDAt PNNN;" +
            "*MapGetBlockOrientationAt PNNN;MapSetBlockAt PNNNNM;*MathAbs N;*MathAtan2 NN;*MathClamp NNN;*MathCosSinTan SN;" +
            "*MathDegreesRadians SN;*MathMinMax RNN;*MathRandomFloat NN;*MathRandomInt NN;*MathRoundFloorCeil SN;*Max NN;*Min NNN;" +
            "MouseSensitivity R;MouseVisible B;MoveBody PP;MoveBodyTo PP;*Multiply PP;*MusicAssetLength PN;MusicAssetLoop P;" +
            "MusicAssetPitch PN;MusicAssetPlayPosition P;MusicAssetVolume PN;*Negative PP;*NilValue;NormalizeMass P;*Not B;" +
            "*NullLiteral;*NumberValue N;*NumericLiteral N;OneShotSound N;*ParseTextRendererToNumber P;PauseMusic P;" +
            "PhysicsApplyForceOrImpulse PRP;PhysicsApplyTorqueOrAngularImpulse PRP;PhysicsBodyType S;*PhysicsGetAngularVelocity P;" +
            "*PhysicsGetAnisotropicFriction P;*PhysicsGetFriction P;*PhysicsGetLinearVelocity P;PhysicsOffsetEulerAngles PP;" +
            "PhysicsOffsetOrientation PP;PhysicsOffsetPosition PRP;PhysicsSetAngularVelocity PP;PhysicsSetAnisotropicFriction PP;" +
            "PhysicsSetBodyType PS;PhysicsSetFreezePositionOrRotation PRBBB;PhysicsSetFriction PN;PhysicsSetGravity P;" +
            "PhysicsSetLinearVelocity PP;PhysicsSetMass PN;PhysicsSetupAsBox PP;PhysicsSetupAsCapsule PNN;PhysicsSetupAsMap PPP;" +
            "PhysicsSetupAsSphere PN;PhysicsWarpEulerAngles PP;PhysicsWarpOrientation PP;PhysicsWarpPosition PP;*PlaneNew PN;" +
            "PlayAnimation PP;PlayAnimationBlend PP;PlayLayeredSoundAsset P;PlaySoundAsset P;Print P;ProjectionMode PS;" +
            "*QuaternionFromAxisAngle PN;*QuaternionSlerp PPN;*RandomInteger NN;*RayIntersects PRSP;*RayNew PP;*Raycast PP;" +
            "*RaycastClosestPosition PRSP;ReassignMap PP;RemoveGameObject P;ReplaceComponent PP;ResetGameObjectScale P;" +
            "ResumeMusic P;RotateArroundAxisBy PR;RotateArroundAxisTowards PP;RotateBody PRP;RotateBodyTo PP;RotateBy PPR;" +
            "RotateEulerAnglesBy PPR;RotationAroundAxisBy PPR;*RoundInt N;*RoundPrecision SN;*ScreenGetSize;ScreenResolution PP;" +
            "ScreenSetResizable B;ScreenSetSize NN;*SelfGameObject;SendGameObjectMessage PSP;SetActiveSceneFog PP;SetAlignment PS;" +
            "SetAngularVelocity PP;SetAnimation PP;SetAnimationRate P;SetAnimationTime PN;SetBodyOffset PP;SetBodyPosition PP;" +
            "SetBodyType S;SetFont PP;SetForceFrameParameters PN;SetForceFramesLength P;SetGameObjectPosition PPR;" +
            "SetGameObjectPositionXZ PR;SetGameObjectRotation PPR;SetGameObjectRotationAnYZ PR;SetGameObjectScale PP;" +
            "SetLinearFactor PP;SetLinearVelocity PP;SetMap PP;SetMapBlock P;SetMapBlockEx PNNNNM;SetMapSize PNNN;SetMass PN;" +
            "SetModel PP;SetMusicAssetPitch P;SetMusicAssetPlayPosition P;SetMusicAssetVolume P;SetOpacity PN;SetParent PP;" +
            "SetSceneFog SPP;SetTargetProjectionMode S;SetText PS;SetTextFromLocalisation PS;SetTextRendererAlphaReferenceValue PN;" +
            "SetTextRendererSpriteFont P;SetTextRendererString PP;SetTextRendererTextAlignment PS;SetTile PN;SetTileSet PP;" +
            "SetValue SP;SetVariableDeclaration S;SetVariableSet;*Slerp PPN;*SoundCreateInstance P;*SoundInstanceGetLoop P;" +
            "*SoundInstanceGetPan P;*SoundInstanceGetPitch P;*SoundInstanceGetState P;*SoundInstanceGetVolume P;" +
            "SoundInstancePause P;SoundInstancePlay P;SoundInstanceResume P;SoundInstanceSetLoop PB;SoundInstanceSetPan PN;" +
            "SoundInstanceSetPitch PN;SoundInstanceSetVolume PN;SoundInstanceStop P;SoundPlay P;StartAnimationPlayback PB;" +
            "StartScene P;StartSceneProgressive PP;StopAnimation P;StopAnimationPlayback P;StopMusic P;*StringLiteral S;" +
            "*StringValue S;*Subtract PP;TextAlignment S;*ToDeg SN;*TransformGetEulerAngles PR;*TransformGetLocalScale P;" +
            "*TransformGetOrientation PR;*TransformGetPosition PR;TransformLookAt PP;TransformMove PPS;TransformRotate PPR;" +
            "TransformRotateEulerAngles PPR;TransformSetEulerAngles PPR;TransformSetLocalScale PP;TransformSetOrientation PPR;" +
            "TransformSetPosition PPR;Until B;*VariableRead SP;VariableSet SP;*Vector2 NN;*Vector3 NNN;*Vector3Angle PP;" +
            "*Vector3Cross PP;*Vector3Distance PP;*Vector3Dot PP;*Vector3Interpolation PPNS;*Vector3Length PR;*Vector3New NNN;" +
            "*Vector3NewSingle N;Vector3Normalize P;*Vector3Normalized P;*Vector3Rotate PP;*VectorConstant PR;ViewportSize PNN;" +
            "WakeUpBody P;While B;*WorldToScreen NN;";

        public static readonly Dictionary<ScriptNodeType, ScriptNodeTypeInfo> sNodeTypeInfos = CreateNodeTypeInfos();

        static Dictionary<ScriptNodeType, ScriptNodeTypeInfo> CreateNodeTypeInfos()
        {
            Dictionary<ScriptNodeType, ScriptNodeTypeInfo> infos = new Dictionary<ScriptNodeType, ScriptNodeTypeInfo>();
            foreach (string strEntry in kNodeTypeTable.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = strEntry.Split(' ');
                bool bIsPiece = parts[0].StartsWith("*");
                ScriptNodeType type = (ScriptNodeType)Enum.Parse(typeof(ScriptNodeType), parts[0].TrimStart('*'));
                string strHoles = parts.Length > 1 ? parts[1] : "";
                ScriptNodeHoleType[] holeTypes = new ScriptNodeHoleType[strHoles.Length];
                for (int i = 0; i < strHoles.Length; i++)
                {
                    holeTypes[i] = GetHoleType(strHoles[i]);
                }
                infos[type] = new ScriptNodeTypeInfo(bIsPiece, holeTypes);
            }
            return infos;
        }

        static ScriptNodeHoleType GetHoleType(char _code)
        {
            switch (_code)
            {
                case 'N': return ScriptNodeHoleType.Number;
                case 'B': return ScriptNodeHoleType.Boolean;
                case 'R': return ScriptNodeHoleType.Raw_Boolean;
                case 'S': return ScriptNodeHoleType.String;
                case 'M': return ScriptNodeHoleType.MapBlockOrientation;
                default: return ScriptNodeHoleType.NodePiece;
            }
        }
    }
}
