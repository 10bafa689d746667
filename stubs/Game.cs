// Stand-in for the game the mod is made for: the classes, fields and methods that the mod reads
// or patches, with just the behaviour that runs a local player and its camera. Game builds the
// scene (camera, HUD, inventory) and spawns the player with the bones the mod looks up; the
// player moves and looks by input, attacks, equips, takes damage and dies; the third-person camera
// follows the head at a distance that the wheel zooms between its limits. The menus' open flags
// and the player's place mode and crafting station are set by the host.
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    private void Awake()
    {
        instance = this;
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        new GameObject("Hud").AddComponent<Hud>();
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        SpawnPlayer();
    }

    public Player SpawnPlayer()
    {
        var go = new GameObject("Player");
        go.AddComponent<ZNetView>();
        go.AddComponent<VisEquipment>();
        Transform visual = Bone(go.transform, "Visual", 0f);
        visual.gameObject.AddComponent<Animator>();
        Bone(visual, "body", 1f).gameObject.AddComponent<SkinnedMeshRenderer>();
        Transform head = visual;
        foreach (string name in new[] { "Armature", "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head" })
            head = Bone(head, name, name == "Hips" ? 1f : 0.1f);
        Bone(head, "Helmet_attach", 0.15f);
        Bone(head, "Jaw", -0.05f);

        var player = go.AddComponent<Player>();
        player.m_head = head;
        player.m_visual = visual.gameObject;
        player.m_rightItemTransform = Bone(visual, "RightHand_Attach", 1.1f);
        Player.m_localPlayer = player;
        player.OnSpawned();
        return player;
    }

    private static Transform Bone(Transform parent, string name, float height)
    {
        Transform bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        bone.localPosition = new Vector3(0f, height, 0f);
        return bone;
    }

    public void Logout()
    {
        if (Player.m_localPlayer) Destroy(Player.m_localPlayer.gameObject);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_fov = 65f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_nearClipPlaneMin = 0.2f;
    public float m_nearClipPlaneMax = 0.5f;
    public Vector3 m_3rdOffset = new(0.25f, 0.2f, 0f);
    private float m_distance = 4f;
    private Camera m_camera;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
    }

    private void LateUpdate() => UpdateCamera(Time.deltaTime);

    private void UpdateCamera(float dt)
    {
        if (!Player.m_localPlayer) return;
        m_distance = Mathf.Clamp(m_distance - Input.GetAxis("Mouse ScrollWheel") * 5f, m_minDistance, m_maxDistance);
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
        m_camera.fieldOfView = m_fov;
    }

    private void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        rot = Quaternion.Euler(player.m_lookPitch, player.m_lookYaw, 0f);
        pos = player.m_head.position + rot * (m_3rdOffset + Vector3.back * m_distance);
    }
}

public class ZDO { }

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new();
    public ZDO GetZDO() => m_zdo;
    /// <summary>
    /// Always true in this stub; in the game, ownership depends on which peer owns the object's
    /// data.
    /// </summary>
    public bool IsOwner() => true;
}

public class HitData
{
    public float m_damage;
    public float GetTotalDamage() => m_damage;
}

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public Transform m_head;
    public float m_health = 100f;
    /// <summary>As SetVisible left it.</summary>
    public bool m_visible = true;
    protected Vector3 m_moveDir, m_velocity;
    protected bool m_blocking, m_crouching, m_running;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Damage(HitData hit)
    {
        // Health drops at once by the full amount in this stub. In the game, Damage sends the hit
        // as a network call to the object's owner, which applies it.
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) OnDeath();
    }

    protected virtual void OnDeath() { }
    public void SetVisible(bool visible) => m_visible = visible;
    public bool IsBlocking() => m_blocking;
    public Vector3 GetVelocity() => m_velocity;
    public bool IsRunning() => m_running && m_velocity.magnitude > 0f;
    public bool IsCrouching() => m_crouching;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { OneHandedWeapon, Bow, Helmet }

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
        }

        public SharedData m_shared = new();
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public GameObject m_helmetInstance;
    /// <summary>The last attack started.</summary>
    public Attack m_currentAttack;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    /// <summary>A helmet's look goes on the head's helmet joint; anything else goes to the right hand.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Helmet) { m_rightItem = item; return; }
        if (m_helmetInstance) Destroy(m_helmetInstance);
        m_helmetInstance = GetComponent<VisEquipment>().AttachItem(item.m_shared.m_name, 0, m_head.Find("Helmet_attach"));
    }

    protected void StartAttack()
    {
        bool bow = m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        m_currentAttack = new Attack { m_attackType = bow ? Attack.AttackType.Projectile : Attack.AttackType.Horizontal };
        m_currentAttack.Start(this, m_rightItem);
    }
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile }

    public AttackType m_attackType;
    public float m_attackHeight = 1f;
    /// <summary>Where the melee hit started and the way it went.</summary>
    public Transform m_meleeOrigin;
    public Vector3 m_meleeDir;
    private Humanoid m_character;

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        if (m_attackType != AttackType.Projectile) GetMeleeAttackDir(out m_meleeOrigin, out m_meleeDir);
        return true;
    }

    private void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir)
    {
        originJoint = m_character.transform;
        attackDir = originJoint.forward;
    }
}

public class VisEquipment : MonoBehaviour
{
    public GameObject AttachItem(string itemName, int variant, Transform joint)
    {
        var item = new GameObject(itemName);
        item.transform.SetParent(joint, false);
        return item;
    }
}

public class CraftingStation : MonoBehaviour { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Transform m_rightItemTransform;
    public GameObject m_visual;
    public CraftingStation m_currentStation;
    public bool m_placeMode;
    public float m_lookYaw, m_lookPitch;

    public void OnSpawned() { }
    public GameObject GetVisual() => m_visual;
    public bool InPlaceMode() => m_placeMode;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void Message(MessageHud.MessageType type, string msg) => MessageHud.Messages.Add(msg);

    /// <summary>The dead are removed from the world.</summary>
    protected override void OnDeath() => Destroy(gameObject);

    private void Update()
    {
        bool input = TakeInput();
        if (input)
        {
            m_lookYaw += Input.GetAxis("Mouse X");
            m_lookPitch = Mathf.Clamp(m_lookPitch - Input.GetAxis("Mouse Y"), -89f, 89f);
            transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f);
            if (Input.GetKeyDown(KeyCode.Mouse0)) StartAttack();
        }
        Vector3 move = transform.rotation * new Vector3(Input.GetAxis("Horizontal"), 0f, Input.GetAxis("Vertical"));
        SetControls(input ? move : Vector3.zero, input && Input.GetKey(KeyCode.Mouse0), input && Input.GetKey(KeyCode.Mouse1),
            input && Input.GetKey(KeyCode.Z), input && Input.GetKey(KeyCode.LeftShift));
    }

    /// <summary>
    /// Always true in this stub, so look, attack and movement go through with a menu, the console
    /// or the map open. The game's own returns false in those cases.
    /// </summary>
    private bool TakeInput() => true;

    public void SetControls(Vector3 movedir, bool attackHold, bool block, bool crouch, bool run)
    {
        m_moveDir = movedir;
        m_blocking = block;
        m_crouching = crouch;
        m_running = run;
    }

    private void FixedUpdate()
    {
        m_velocity = m_moveDir * (m_running ? 7f : 4f);
        transform.position += m_velocity * Time.deltaTime;
    }

    private void OnDestroy() { }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_shipControlsRoot;

    private void Awake()
    {
        instance = this;
        m_shipControlsRoot = new GameObject("ShipControls");
        m_shipControlsRoot.transform.SetParent(transform, false);
    }

    private void Update() => UpdateShipHud(Player.m_localPlayer, Time.deltaTime);
    private void UpdateShipHud(Player player, float dt) { }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private Animator m_animator;

    private void Awake()
    {
        instance = this;
        m_animator = gameObject.AddComponent<Animator>();
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    /// <summary>Every message shown, in order.</summary>
    public static readonly List<string> Messages = new();
}

public static class Minimap
{
    public static bool m_open, m_inTextInput;
    public static bool IsOpen() => m_open;
    public static bool InTextInput() => m_inTextInput;
}

public static class Console
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}
