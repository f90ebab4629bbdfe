// The game's stand-in: IMonoUpdater placeholder (the world part owns it) with only what the characters part uses.
public interface IMonoUpdater
{
    void CustomFixedUpdate(float deltaTime);
    void CustomUpdate(float deltaTime, float time);
    void CustomLateUpdate(float deltaTime);
}
