-- Queues of change events and the saved progress of a reindex.
CREATE TABLE IF NOT EXISTS event_queue (
    id bigserial PRIMARY KEY,
    -- the event's type: UpdateEvent, ReindexEvent, DeadLetterEvent or FinalDeadLetter
    queue text NOT NULL,
    -- the event as JSON: {"Id": <key>, "TypeId": <entity's TypeId>, "ContextFieldName": <entity's NameInSource>}
    payload jsonb NOT NULL,
    -- not received before then: taken events and new dead letters wait RetryReceivePeriod
    locked_until timestamptz
);

CREATE INDEX IF NOT EXISTS event_queue_queue_id ON event_queue (queue, id);

CREATE TABLE IF NOT EXISTS crawler_state (
    id int PRIMARY KEY,
    state text NOT NULL
);

CREATE TABLE IF NOT EXISTS crawler_last_indexed (
    type_id int PRIMARY KEY,
    last_id jsonb
);
