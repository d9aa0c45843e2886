/*
 * Reads and writes private members of the game's player visuals, avatar, flashlight controller and
 * camera types through reflection handles resolved once when the class is first used. Each
 * accessor passes a cached handle and a target to one of four private helpers. When the handle is
 * null, or the target is null for an instance member, these helpers return null, false or 0, or do
 * nothing. The flashlight and camera getters fall back to a Unity object search when the reflected
 * reference is null. The only state is the read-only set of cached handles.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Alranix.REPO.UwUNaruto
{
    internal static class UwUNarutoAccess
    {
        /// <summary>
        /// These handles are resolved in the static initializer and never change. The helpers below
        /// check each one for null before use, so a member that cannot be found gives a default
        /// value instead of an exception.
        /// </summary>
        private static readonly FieldInfo VisualsPlayerAvatarField = AccessTools.Field(typeof(PlayerAvatarVisuals), "playerAvatar");
        private static readonly FieldInfo VisualsMeshParentField = AccessTools.Field(typeof(PlayerAvatarVisuals), "meshParent");
        private static readonly FieldInfo VisualsShowSelfOverrideTimerField = AccessTools.Field(typeof(PlayerAvatarVisuals), "showSelfOverrideTimer");
        private static readonly FieldInfo PlayerIsLocalField = AccessTools.Field(typeof(PlayerAvatar), "isLocal");
        private static readonly FieldInfo PlayerIsMovingField = AccessTools.Field(typeof(PlayerAvatar), "isMoving");
        private static readonly FieldInfo PlayerIsSprintingField = AccessTools.Field(typeof(PlayerAvatar), "isSprinting");
        private static readonly FieldInfo PlayerIsCrouchingField = AccessTools.Field(typeof(PlayerAvatar), "isCrouching");
        private static readonly FieldInfo PlayerIsCrawlingField = AccessTools.Field(typeof(PlayerAvatar), "isCrawling");
        private static readonly FieldInfo PlayerIsSlidingField = AccessTools.Field(typeof(PlayerAvatar), "isSliding");
        private static readonly FieldInfo PlayerIsTumblingField = AccessTools.Field(typeof(PlayerAvatar), "isTumbling");
        private static readonly FieldInfo PlayerFlashlightField = AccessTools.Field(typeof(PlayerAvatar), "flashlightController");
        private static readonly FieldInfo FlashlightFollowLocalField = AccessTools.Field(typeof(FlashlightController), "FollowTransformLocal");
        private static readonly FieldInfo FlashlightFollowClientField = AccessTools.Field(typeof(FlashlightController), "FollowTransformClient");
        private static readonly FieldInfo FlashlightMeshField = AccessTools.Field(typeof(FlashlightController), "mesh");
        private static readonly FieldInfo FlashlightMeshShadowsField = AccessTools.Field(typeof(FlashlightController), "meshShadows");
        private static readonly FieldInfo CameraPositionInstanceField = AccessTools.Field(typeof(CameraPosition), "instance");
        /// <summary>
        /// Passing the parameter types selects the overload that takes exactly (Vector3, float).
        /// </summary>
        private static readonly MethodInfo CameraPositionOverridePositionMethod = AccessTools.Method(typeof(CameraPosition), "OverridePosition", new[] { typeof(Vector3), typeof(float) });
        private static readonly FieldInfo CameraAimInstanceField = AccessTools.Field(typeof(CameraAim), "Instance");
        private static readonly MethodInfo VisualsShowSelfOverrideMethod = AccessTools.Method(typeof(PlayerAvatarVisuals), "ShowSelfOverride", new[] { typeof(float) });

        internal static PlayerAvatar GetAvatar(PlayerAvatarVisuals visuals)
        {
            return Get<PlayerAvatar>(VisualsPlayerAvatarField, visuals);
        }

        internal static GameObject GetMeshParent(PlayerAvatarVisuals visuals)
        {
            return Get<GameObject>(VisualsMeshParentField, visuals);
        }

        /// <summary>
        /// Returns 0 when visuals is null, the handle is null or the stored value is not a float,
        /// so a 0 result can also mean the timer could not be read.
        /// </summary>
        internal static float GetShowSelfOverrideTimer(PlayerAvatarVisuals visuals)
        {
            return GetFloat(VisualsShowSelfOverrideTimerField, visuals);
        }

        /// <summary>
        /// Each bool getter returns false for a null avatar, a null handle or a non-bool value. A
        /// false result therefore cannot be told apart from a stored false.
        /// </summary>
        internal static bool IsLocal(PlayerAvatar avatar)
        {
            return GetBool(PlayerIsLocalField, avatar);
        }

        internal static bool IsMoving(PlayerAvatar avatar)
        {
            return GetBool(PlayerIsMovingField, avatar);
        }

        internal static bool IsSprinting(PlayerAvatar avatar)
        {
            return GetBool(PlayerIsSprintingField, avatar);
        }

        internal static bool IsCrouching(PlayerAvatar avatar)
        {
            return GetBool(PlayerIsCrouchingField, avatar);
        }

        internal static bool IsCrawling(PlayerAvatar avatar)
        {
            return GetBool(PlayerIsCrawlingField, avatar);
        }

        internal static bool IsSliding(PlayerAvatar avatar)
        {
            return GetBool(PlayerIsSlidingField, avatar);
        }

        internal static bool IsTumbling(PlayerAvatar avatar)
        {
            return GetBool(PlayerIsTumblingField, avatar);
        }

        internal static FlashlightController GetFlashlight(PlayerAvatar avatar)
        {
            // The reflected field is tried first. If it yields null for any reason, the avatar's
            // children are searched, and the true argument includes inactive objects in that
            // search.
            FlashlightController direct = Get<FlashlightController>(PlayerFlashlightField, avatar);
            if (direct != null)
                return direct;
            return avatar == null ? null : avatar.GetComponentInChildren<FlashlightController>(true);
        }

        internal static Transform GetFlashlightLocal(FlashlightController flashlight)
        {
            return Get<Transform>(FlashlightFollowLocalField, flashlight);
        }

        internal static Transform GetFlashlightClient(FlashlightController flashlight)
        {
            return Get<Transform>(FlashlightFollowClientField, flashlight);
        }

        /// <summary>
        /// This setter and the next do nothing when the flashlight or the handle is null, and they
        /// give no sign that the write was skipped.
        /// </summary>
        internal static void SetFlashlightLocal(FlashlightController flashlight, Transform follow)
        {
            Set(FlashlightFollowLocalField, flashlight, follow);
        }

        internal static void SetFlashlightClient(FlashlightController flashlight, Transform follow)
        {
            Set(FlashlightFollowClientField, flashlight, follow);
        }

        internal static MeshRenderer GetFlashlightMesh(FlashlightController flashlight)
        {
            return Get<MeshRenderer>(FlashlightMeshField, flashlight);
        }

        internal static MeshRenderer GetFlashlightMeshShadows(FlashlightController flashlight)
        {
            return Get<MeshRenderer>(FlashlightMeshShadowsField, flashlight);
        }

        internal static CameraPosition GetCameraPosition()
        {
            // A null target is accepted here because Get allows it for static fields. If the
            // handle is null, the field is not static or the stored value is null,
            // FindObjectOfType searches the scene for an active instance instead. That search runs
            // again on every call for as long as the reflected value stays null.
            CameraPosition instance = Get<CameraPosition>(CameraPositionInstanceField, null);
            return instance != null ? instance : UnityEngine.Object.FindObjectOfType<CameraPosition>();
        }

        internal static CameraAim GetCameraAim()
        {
            CameraAim instance = Get<CameraAim>(CameraAimInstanceField, null);
            return instance != null ? instance : UnityEngine.Object.FindObjectOfType<CameraAim>();
        }

        /// <summary>
        /// Does nothing when either the camera position or the method handle is null.
        /// </summary>
        internal static void OverrideCameraPosition(CameraPosition cameraPosition, Vector3 position, float time)
        {
            if (cameraPosition == null || CameraPositionOverridePositionMethod == null)
                return;
            // The arguments are boxed in the order the overload declares. An exception thrown
            // inside the called method reaches the caller wrapped in a TargetInvocationException.
            CameraPositionOverridePositionMethod.Invoke(cameraPosition, new object[] { position, time });
        }

        internal static void ShowSelf(PlayerAvatarVisuals visuals, float time)
        {
            if (visuals == null || VisualsShowSelfOverrideMethod == null)
                return;
            VisualsShowSelfOverrideMethod.Invoke(visuals, new object[] { time });
        }

        /// <summary>
        /// This guard, shared by all four helpers, continues only when the handle exists and either
        /// a target is given or the field is static. The as T cast returns null rather than
        /// throwing when the stored value is of another type.
        /// </summary>
        private static T Get<T>(FieldInfo field, object target) where T : class
        {
            if (field == null || (target == null && !field.IsStatic))
                return null;
            return field.GetValue(target) as T;
        }

        private static bool GetBool(FieldInfo field, object target)
        {
            if (field == null || (target == null && !field.IsStatic))
                return false;
            object value = field.GetValue(target);
            // The pattern match turns a null or non-bool value into false. For example, a boxed
            // true gives true, and a boxed int 1 gives false.
            return value is bool flag && flag;
        }

        private static float GetFloat(FieldInfo field, object target)
        {
            if (field == null || (target == null && !field.IsStatic))
                return 0f;
            object value = field.GetValue(target);
            return value is float number ? number : 0f;
        }

        private static void Set(FieldInfo field, object target, object value)
        {
            if (field == null || (target == null && !field.IsStatic))
                return;
            field.SetValue(target, value);
        }
    }
}
