// The game's stand-in: MessageHud, the on-screen messages. It keeps every message shown (m_messages: the
// top-left list and the centre line, each with its time) and the queued unlock messages, and writes each
// one to the log ("[MessageHud] <type>: <text>") so a test can read it. Each frame (Update) it ages the
// shown messages and moves the next queued unlock message in. It draws nothing.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public enum MessageType { TopLeft = 1, Center = 2 }

    public class Message
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
        public Sprite m_icon;
        public float m_time;
    }

    public class UnlockMsg
    {
        public Sprite m_icon;
        public string m_topic;
        public string m_description;
    }

    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    public TMP_Text m_unlockText;
    public float m_messageTime = 4f;
    public float m_unlockTime = 4f;

    // Every message shown this session, in order (what a test reads).
    public readonly List<Message> m_messages = new List<Message>();
    private readonly Queue<UnlockMsg> m_unlockMsgQueue = new Queue<UnlockMsg>();
    private float m_unlockTimer;
    private float m_centerTimer;

    public void Awake()
    {
        instance = this;
        m_messageText = UiParts.Part<TextMeshProUGUI>(this, "TopLeftMessage");
        m_messageCenterText = UiParts.Part<TextMeshProUGUI>(this, "CenterMessage");
        m_unlockText = UiParts.Part<TextMeshProUGUI>(this, "UnlockMessage");
        m_messageText.font = m_messageCenterText.font = m_unlockText.font = UiParts.GameFont;   // the messages in the game's font
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        if (m_centerTimer > 0f)
        {
            m_centerTimer -= Time.deltaTime;
            if (m_centerTimer <= 0f) m_messageCenterText.text = "";
        }
        m_unlockTimer -= Time.deltaTime;
        if (m_unlockTimer <= 0f && m_unlockMsgQueue.Count > 0)
        {
            UnlockMsg msg = m_unlockMsgQueue.Dequeue();
            m_unlockText.text = msg.m_topic + ": " + msg.m_description;
            m_unlockTimer = m_unlockTime;
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showInChat = false, bool forceShow = false)
    {
        if (text == null) text = "";
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        m_messages.Add(new Message { m_type = type, m_text = shown, m_amount = amount, m_icon = icon, m_time = Time.time });
        if (type == MessageType.Center) { m_messageCenterText.text = shown; m_centerTimer = m_messageTime; }
        else m_messageText.text = amount > 1 ? shown + " x" + amount : shown;
        Debug.Log("[MessageHud] " + type + ": " + shown + (amount > 1 ? " x" + amount : ""));
    }

    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        if (Localization.instance != null) { topic = Localization.instance.Localize(topic); description = Localization.instance.Localize(description); }
        m_unlockMsgQueue.Enqueue(new UnlockMsg { m_icon = icon, m_topic = topic, m_description = description });
        Debug.Log("[MessageHud] Unlock: " + topic + ": " + description);
    }
}
