using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalGoHome;

/// <summary>
/// Builds the Rabbid player model: loads its appearance and gives it a humanoid Animator avatar.
/// </summary>
public static class RabbidPlayerModelFactory
{
    public static GameObject Create()
    {
        var model = new GameObject("Rabbid player model");
        Avatar avatar = null;
        try
        {
            var preview = model.AddComponent<CollectorPreview>();
            if (!preview.Load(true, true))
                throw new InvalidOperationException("Could not load the Rabbid mesh and skeleton");

            var animator = model.AddComponent<Animator>();
            // The model itself is the avatar root, so its whole hierarchy is taken as the skeleton
            // pose.
            avatar = RabbidAvatarProbe.BuildAvatar(model, preview.RigNodes);
            if (avatar == null || !avatar.isValid || !avatar.isHuman)
                throw new InvalidOperationException("Unity did not accept the recovered Rabbid humanoid");
            animator.avatar = avatar;
            // AlwaysAnimate keeps the Animator updating even when the model is off screen.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            return model;
        }
        catch
        {
            // On any failure the partly built model, and an avatar that was refused, are destroyed
            // before the exception is rethrown, so callers never get a half-built object.
            if (avatar != null) Object.Destroy(avatar);
            Object.Destroy(model);
            throw;
        }
    }
}
