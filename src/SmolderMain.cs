/*
 * A main character state that adds a glide while jump is held in the air, and it only runs on the
 * authority. Each fixed frame, UpdateGlideControls uses grounded, alive and jump input to decide
 * whether to enter or leave the glide. It saves and zeroes air control, and it zeroes gravity
 * scale when SmolderBalance.ShouldGlide agrees. StopGliding restores whichever values were saved.
 * FixedUpdate then rewrites horizontal velocity to keep the jump-off speed with rate-limited
 * turning, and while gliding it replaces vertical speed.
 */
using EntityStates;
using UnityEngine;

namespace Solvavan.Smolder {
/// <summary>Base main state with Practice's light float while jump is held.</summary>
public sealed class SmolderMain : GenericCharacterMain
{
    private bool gliding = false;
    private bool preservingMomentum = false;
    private float savedGravity = 0f;
    private float savedAirControl = 0f;
    internal bool IsGliding { get { return gliding; } }

    public override void OnEnter()
    {
    base.OnEnter();
    UpdateGlideControls();
    }

    private void UpdateGlideControls()
    {
    if (!isAuthority || characterMotor == null || inputBank == null ||
            characterBody == null) return;
    bool alive = characterBody.healthComponent != null && characterBody.healthComponent.alive;
    if (!alive || characterMotor.isGrounded || !inputBank.jump.down) {
        StopGliding();
        return;
    }

    // Air control is saved only once per airborne stretch, so a later pass never overwrites the
    // saved value with the zero set here.
    if (!preservingMomentum) {
        preservingMomentum = true;
        savedAirControl = characterMotor.airControl;
        characterMotor.airControl = 0f;
    }
    bool glide = SmolderBalance.ShouldGlide(false, true, alive,
        characterMotor.velocity.y);
    if (glide && !gliding) {
        gliding = true;
        savedGravity = characterMotor.gravityScale;
        characterMotor.gravityScale = 0f;
    } else if (!glide && gliding) {
        gliding = false;
        characterMotor.gravityScale = savedGravity;
    }
    }

    public override void FixedUpdate()
    {
    UpdateGlideControls();
    base.FixedUpdate();
    // Stop here when base.FixedUpdate has moved the state machine to another state, so this state
    // no longer writes to the motor.
    if (outer.state != this) return;
    // Refresh after movement deceleration so the jump-off horizontal
    // speed survives the completed fixed movement frame.
    UpdateGlideControls();
    if (!isAuthority || !preservingMomentum || characterMotor == null) return;
    Vector3 velocity = characterMotor.velocity;
    Vector3 horizontal = new Vector3(velocity.x, 0f, velocity.z);
    // Preserve the momentum acquired when the jump left the ground;
    // movement input turns it at a limited rate.
    Vector3 input = Vector3.ClampMagnitude(
        new Vector3(inputBank.moveVector.x, 0f, inputBank.moveVector.z), 1f);
    float speed = SmolderBalance.GlideHorizontalSpeed(horizontal.magnitude,
        characterBody.moveSpeed, input.magnitude, Time.fixedDeltaTime);
    if (input.sqrMagnitude > 0.0001f) {
        // With no horizontal speed there is no heading to turn from, so the input direction is
        // used directly.
        Vector3 current = horizontal.sqrMagnitude > 0.0001f
            ? horizontal.normalized : input.normalized;
        float angle = Vector3.SignedAngle(current, input, Vector3.up);
        // For example, with a turn speed of 180 per second and a 0.02 s step, a 90 degree change
        // in input turns the heading only 3.6 degrees this frame.
        float maximumTurn = SmolderBalance.GlideTurnSpeed * Time.fixedDeltaTime;
        horizontal = Quaternion.AngleAxis(
            Mathf.Clamp(angle, -maximumTurn, maximumTurn),
            Vector3.up) * current * speed;
    }
    velocity.x = horizontal.x;
    velocity.z = horizontal.z;
    if (gliding) {
        velocity.y = SmolderBalance.GlideVerticalSpeed(velocity.y, Time.fixedDeltaTime);
    }
    characterMotor.velocity = velocity;
    }

    private void StopGliding()
    {
    if (characterMotor != null) {
        // Only values that were actually saved are restored, because the saved fields may still
        // hold values from an earlier glide.
        if (gliding) characterMotor.gravityScale = savedGravity;
        if (preservingMomentum) characterMotor.airControl = savedAirControl;
    }
    gliding = false;
    preservingMomentum = false;
    }

    public override void OnExit()
    {
    StopGliding();
    base.OnExit();
    }
}

}
