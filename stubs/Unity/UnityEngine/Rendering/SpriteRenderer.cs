// Stand-in for Unity's UnityEngine.SpriteRenderer (a data holder: sprite, color, flips, draw mode; bounds from sprite and transform).
namespace UnityEngine
{
    public enum SpriteDrawMode { Simple, Sliced, Tiled }

    public class SpriteRenderer : Renderer
    {
        Vector2 _size = Vector2.one;
        Sprite _sprite;

        public Sprite sprite
        {
            get => _sprite;
            set { _sprite = value; if (value != null && drawMode == SpriteDrawMode.Simple) _size = value.bounds.size; }
        }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        // In Simple mode the size follows the sprite; Sliced and Tiled keep the size set.
        public Vector2 size { get => _size; set => _size = value; }

        public override Bounds bounds
        {
            get
            {
                if (_sprite == null) return new Bounds(transform.position, Vector3.zero);
                Vector3 min, max;
                if (drawMode == SpriteDrawMode.Simple) { var lb = _sprite.bounds; min = lb.min; max = lb.max; }
                else
                {
                    // Sliced/tiled sprites are drawn at 'size' around the sprite's pivot.
                    var p = _sprite.rect.size.x > 0 && _sprite.rect.size.y > 0 ? new Vector2(_sprite.pivot.x / _sprite.rect.width, _sprite.pivot.y / _sprite.rect.height) : new Vector2(0.5f, 0.5f);
                    min = new Vector3(-p.x * _size.x, -p.y * _size.y, 0f); max = new Vector3((1 - p.x) * _size.x, (1 - p.y) * _size.y, 0f);
                }
                if (flipX) { float a = -max.x; max.x = -min.x; min.x = a; }
                if (flipY) { float a = -max.y; max.y = -min.y; min.y = a; }
                return BoundsOf(transform, min, max);
            }
        }
    }
}
